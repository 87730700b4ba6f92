namespace TELTATRO.FilesContext.Core.Files;

/// <summary>A file in the store: its store-relative path, size and last write.</summary>
public sealed record FileEntry(string RelativePath, long? SizeBytes, DateTimeOffset? DateModified);

/// <summary>A file to write into the store.</summary>
public sealed record FileUpload(string Folder, string FileName, Stream Content, long Length);
