/*
 * Declares two exceptions for Geekbench Browser uploads, both derived from
 * InvalidOperationException so one catch of that type handles either. The first keeps the uploaded
 * result's URL and whether it was a GPU run, wrapping the underlying failure as InnerException;
 * the second carries only a message.
 */
namespace GallaVia.Services;

/// <summary>
/// Thrown when a run has already uploaded its result to Geekbench Browser but the score couldn't be
/// read back yet — carries the result's own URL so the caller can save it for a later retry and say so
/// plainly.
/// </summary>
public sealed class GeekbenchScoreUnreadableException : InvalidOperationException
{
    /// <summary>
    /// The message shown to the user embeds resultUrl as given, after the explanatory text.
    /// </summary>
    public GeekbenchScoreUnreadableException(string resultUrl, bool isGpu, Exception inner)
        : base(
            $"Geekbench finished and uploaded the result, but its score couldn't be read yet. " +
            $"The result was saved and will be read automatically later. Link: {resultUrl}", inner)
    {
        ResultUrl = resultUrl;
        IsGpu = isGpu;
    }

    /// <summary>The uploaded result's own page.</summary>
    public string ResultUrl { get; }
    /// <summary>True for a GPU-compute run's result page, false for CPU.</summary>
    public bool IsGpu { get; }
}

/// <summary>
/// Thrown when a finished run's result couldn't be uploaded to Geekbench Browser; the message carries
/// the reasons.
/// </summary>
public sealed class GeekbenchUploadFailedException : InvalidOperationException
{
    public GeekbenchUploadFailedException(string message) : base(message) { }
}
