using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// Reads and writes the storyboard animatic approval marks on the sidecar <c>BasePromptJSON</c>
/// column (<c>AnimaticApproval</c> and <c>AnimaticBuiltVersion</c>).
/// <para>
/// The mark is additive: it is an optional property folded into the same
/// <see cref="Storyboard"/> object <c>BasePrompt</c> persists under, so the prompt is unchanged
/// wherever the mark is absent and a project saved before one existed is not marked (both read
/// back as "no mark"). The same constraint applies to the built-version property and to the
/// credit ledger, which rides the same object under <see cref="CreditLedgerKey"/>.
/// </para>
/// </summary>
internal static class AnimaticMarksColumn
{
    /// <summary>The JSON property the marks dictionary carries the animatic approval under.</summary>
    public const string ApprovalKey = "AnimaticApproval";

    /// <summary>The JSON property the marks dictionary carries the built version under.</summary>
    public const string BuiltVersionKey = "AnimaticBuiltVersion";

    /// <summary>The JSON property the marks dictionary carries the credit ledger under.</summary>
    public const string CreditLedgerKey = "CreditLedger";

    /// <summary>
    /// Writes the storyboard to its <c>BasePromptJSON</c> cell: the prompt the round trip has
    /// always written, folded with the animatic approval and built version when either is
    /// present.
    /// </summary>
    /// <param name="storyboard">The storyboard being written.</param>
    /// <returns>The cell's text.</returns>
    public static string Write(Storyboard storyboard)
    {
        // BasePrompt must serialize to a JSON object: a null prompt, or one that serializes to an
        // array or scalar, throws here instead of writing a cell. The marks are set as sibling
        // properties on that same object, so a prompt property named like one of the three keys is
        // overwritten.
        JsonObject marks = JsonSerializer.SerializeToNode(storyboard.BasePrompt, ContentJSON.Options)!.AsObject();

        // An absent approval adds no property, so an unmarked storyboard writes exactly the bare
        // prompt object.
        if (storyboard.AnimaticApproval is { } approval)
        {
            marks[ApprovalKey] = JsonSerializer.SerializeToNode(approval, ContentJSON.Options);
        }

        if (storyboard.AnimaticBuiltVersion is { } built)
        {
            // Stored as a plain JSON integer; the read side rejects anything below 1 or outside
            // the int range.
            marks[BuiltVersionKey] = built;
        }

        // The ledger rides only a project that ever spent: a never-spent one reads back as an
        // empty ledger either way, so writing it would only grow every save's cell for nothing.
        if (storyboard.CreditLedger.Spends.Count > 0)
        {
            marks[CreditLedgerKey] = JsonSerializer.SerializeToNode(storyboard.CreditLedger, ContentJSON.Options);
        }

        // Written with the shared options, so enum members inside the approval and ledger read
        // back by name.
        return marks.ToJsonString(ContentJSON.Options);
    }

    /// <summary>
    /// Reads the storyboard's marks from its <c>BasePromptJSON</c> cell.
    /// </summary>
    /// <remarks>
    /// The animatic fields read back as "not approved" / "none built" rather than failing the
    /// read when a mark is absent or unreadable, so a project saved before the animatic existed
    /// (no marks at all), a cell that is not valid JSON, or a cell a future or edited build wrote
    /// differently all round-trip to the same answer as a never-approved project; the credit
    /// ledger likewise reads back as an empty ledger. A present but unreadable mark is reported
    /// through <paramref name="warn"/> so a real read failure is visible, though the cell itself
    /// is left untouched (the read warns, it does not rewrite).
    /// </remarks>
    /// <param name="basePromptJSON">
    /// The raw cell value: the marked write form, or a project saved before the mark existed,
    /// which carries the bare prompt object rather than a marks container. An absent or empty
    /// cell reads back as "no marks".
    /// </param>
    /// <param name="label">The project label, carried verbatim into any warning.</param>
    /// <param name="warn">Receives the warning for an unreadable marks block.</param>
    /// <returns>The approval mark (or <c>null</c>), the built version (or <c>null</c>), and the credit ledger (empty when absent).</returns>
    public static (AnimaticApproval? Approval, int? BuiltVersion, CreditLedger Ledger) Read(object? basePromptJSON, string label, Action<string> warn)
    {
        // A non-string cell (for example a database null) or a blank string is "no marks", with no
        // warning.
        if (basePromptJSON is not string json || string.IsNullOrWhiteSpace(json))
        {
            return (null, null, new CreditLedger());
        }

        JsonObject? marks;

        try
        {
            // A JSON array, scalar or the literal null parses but is not an object, so it leaves
            // null here and is handled below.
            marks = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            // Unparseable JSON returns "no marks" silently; only a readable object with a bad
            // property reaches the warnings.
            return (null, null, new CreditLedger());
        }

        if (marks is null)
        {
            return (null, null, new CreditLedger());
        }

        // Indexing a missing property yields null, which each reader turns into its default
        // without warning, so an old bare-prompt cell reads as unmarked.
        return (ReadApproval(marks[ApprovalKey], label, warn),
            ReadBuiltVersion(marks[BuiltVersionKey], label, warn),
            ReadLedger(marks[CreditLedgerKey], label, warn));
    }

    /// <summary>
    /// Reads the credit ledger from its marks-dictionary node, reading a wrong-typed or unreadable
    /// node as an empty ledger (never a failed read) and reporting it through
    /// <paramref name="warn"/> (the cell is left untouched; the read warns, it does not rewrite).
    /// </summary>
    private static CreditLedger ReadLedger(JsonNode? ledger, string label, Action<string> warn)
    {
        if (ledger is null)
        {
            return new CreditLedger();
        }

        if (ledger is JsonObject)
        {
            try
            {
                // A JSON object that fails to deserialize, or deserializes to null, falls through
                // to the warning.
                if (JsonSerializer.Deserialize<CreditLedger>(ledger, ContentJSON.Options) is { } parsed)
                {
                    return parsed;
                }
            }
            catch (JsonException)
            {
                // An unreadable ledger falls through to the warning below.
            }
        }

        warn($"The credit ledger of the storyboard in '{label}' is not valid; it was read as empty.");

        return new CreditLedger();
    }

    /// <summary>
    /// Reads the approval mark from its marks-dictionary node, reading a wrong-typed or unreadable
    /// node as not approved (never a failed read) and reporting it through
    /// <paramref name="warn"/> (the cell is left untouched; the read warns, it does not rewrite).
    /// </summary>
    private static AnimaticApproval? ReadApproval(JsonNode? mark, string label, Action<string> warn)
    {
        if (mark is null)
        {
            return null;
        }

        if (mark is JsonObject)
        {
            try
            {
                // A mark whose Version is below 1 is treated as unreadable, so it warns and reads
                // as not approved.
                if (JsonSerializer.Deserialize<AnimaticApproval>(mark, ContentJSON.Options) is { Version: >= 1 } approval)
                {
                    return approval;
                }
            }
            catch (JsonException)
            {
                // An unreadable mark falls through to the warning below.
            }
        }

        warn($"The animatic approval of the storyboard in '{label}' is not valid; it was read as not approved.");
        return null;
    }

    /// <summary>Reads the built version from its marks-dictionary node, rejecting a non-positive one.</summary>
    private static int? ReadBuiltVersion(JsonNode? built, string label, Action<string> warn)
    {
        if (built is null)
        {
            return null;
        }

        // TryGetValue fails for a string such as "3", a fraction such as 3.5, or a number beyond
        // int range; 3 reads as 3, while 0 or -1 warn.
        if (built is JsonValue value && value.TryGetValue<int>(out int version) && version >= 1)
        {
            return version;
        }

        warn($"The built animatic version of the storyboard in '{label}' is not valid; it was read as none built.");
        return null;
    }
}
