/*
 * Reads an HTTP response body into memory and refuses anything over the byte limit, checking both
 * the declared Content-Length and the bytes actually read.
 */
namespace QuavoNor.DraftBridge;

public static class NetworkBytes
{
    /// <summary>Reads at most limit bytes; Content-Length alone is not trusted.</summary>
    public static async Task<byte[]> Read(HttpContent content, int limit, CancellationToken token)
    {
        // A missing Content-Length compares as false, so such replies are checked only while
        // streaming.
        if (content.Headers.ContentLength > limit) throw new IOException("response_too_large");
        await using var input = await content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            if (output.Length + read > limit) throw new IOException("response_too_large");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
