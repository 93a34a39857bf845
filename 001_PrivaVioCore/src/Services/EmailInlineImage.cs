namespace PrivaVio.Core.Services;

/// <summary>
/// An image embedded in an HTML email itself; the bytes ride along with the message.
///
/// No HTTP round-trip, no public URL to go down.
/// </summary>
/// <param name="ContentId">
/// Must match a <c>src="cid:..."</c> in the markup. Content-ID header rules apply: printable ASCII, no space, alphanumeric first.
/// </param>
/// <param name="MediaType">e.g. <c>image/jpeg</c>.</param>
public sealed record EmailInlineImage(string ContentId, string FileName, string MediaType, byte[] Content)
{
    /// <summary>The image as a base64 data URI (e.g. for a preview).</summary>
    public string DataUri => $"data:{MediaType};base64,{Convert.ToBase64String(Content)}";
}
