using System;
using System.Text.Json;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
/// Plain sentences describing why a record file could not be read.
/// </summary>
internal static class UnreadableFileWords
{
   /// <summary>A sentence starting with <paramref name="subject"/>, saying what is wrong with it
   /// and, where the parser knows it, on which line.</summary>
   public static string Sentence(string subject, Exception exception)
   {
      string where = exception is JsonException { LineNumber: long line } ? $", line {line + 1}" : "";
      return $"{subject} {Predicate(exception.Message)}{where}.";
   }

   private static string Predicate(string parserMessage)
   {
      // The parser's message text is what gets matched. Checks run in order and the first match
      // wins, and wording that matches none falls through to the general sentence.
      if (parserMessage.Contains("is invalid within a JSON string", StringComparison.Ordinal))
      {
         // 0x0A and 0x0D are the line feed and carriage return characters.
         bool lineBreak = parserMessage.Contains("'0x0A'", StringComparison.Ordinal)
                       || parserMessage.Contains("'0x0D'", StringComparison.Ordinal);
         return lineBreak
            ? "has a line break inside a text value"
            : "has a control character inside a text value";
      }

      if (parserMessage.Contains("end of data", StringComparison.OrdinalIgnoreCase)
          || parserMessage.Contains("any JSON tokens", StringComparison.Ordinal)
          || parserMessage.Contains("Expected depth to be zero", StringComparison.Ordinal))
      {
         return "ends before it is finished";
      }

      if (parserMessage.Contains("invalid start of a", StringComparison.Ordinal)
          || parserMessage.Contains("is invalid after", StringComparison.Ordinal))
      {
         return "has a character that does not belong";
      }

      return "is not valid JSON";
   }
}
