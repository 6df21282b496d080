namespace SignPDF;

/// <summary>
/// Defaults leave every object in place except alternate images, which are discarded unless a
/// caller sets AlternateImages to false.
/// </summary>
internal sealed record DiscardObjects(bool FormActions = false, bool FlattenForms = false,
    bool JavaScript = false, bool AlternateImages = true, bool Thumbnails = false, bool Tags = false,
    bool SmoothLines = false, bool MergeFragments = false, bool PrintSettings = false, bool SearchIndex = false,
    bool Bookmarks = false);

internal sealed record DiscardUserData(bool Comments = false, bool DocInfo = false, bool ObjectData = false,
    bool Attachments = false, bool ExternalRefs = false, bool PrivateData = false, bool HiddenLayers = false);

/// <summary>
/// Unlike the other sets, most cleanup steps default to on; only unreferenced destinations and fast
/// web view stay off.
/// </summary>
internal sealed record CleanUp(string ObjectCompression = "full", bool FlateUnencoded = true,
    bool LzwToFlate = true, bool InvalidBookmarks = true, bool InvalidLinks= true, bool UnreferencedDests = false,
    bool OptimizeContent = true, bool FastWebView= false);

/// <summary>
/// How colour or grey images are resampled and recompressed: images above Above ppi go down to Ppi.
/// </summary>
internal sealed record ImageRule(string Downsample, int Ppi, int Above, string Compression, string Quality);

/// <summary>The same rule for black-and-white images.</summary>
internal sealed record MonoRule(string Downsample, int Ppi, int Above, string Compression, string Quality);
