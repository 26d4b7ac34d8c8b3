/*
 * Downloads an asset into a ".part" file next to the destination and retries the whole attempt up
 * to the policy's maximum, doubling the delay after each failure. Each attempt resumes from the
 * part file's current length with a Range header. The finished file is checked for minimum size,
 * expected size and SHA-256 before it replaces the destination. Errors other than caller
 * cancellation are caught and retried. After the last failure the part file is deleted, and the
 * failed result carries the last error message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Briritra.Next.Core.Downloads;

public sealed class ResilientDownloadManager
{
    private readonly HttpClient _http;
    private readonly DownloadPolicy _policy;
    public ResilientDownloadManager(HttpClient http, DownloadPolicy? policy=null)
    {
        _http=http ?? throw new ArgumentNullException(nameof(http));
        _policy=policy ?? DownloadPolicy.Default;
        // Fewer than one attempt is rejected because the retry loop would never send a request.
        if(_policy.MaximumAttempts<1)throw new ArgumentOutOfRangeException(nameof(policy));
    }
    public async Task<DownloadResult> DownloadAsync(DownloadAsset asset,IProgress<DownloadProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // The part file survives failed attempts so that the next attempt can resume from its
        // length.
        var partPath=asset.DestinationPath+".part";
        // GetDirectoryName returns null for a root path, so "." is used instead.
        Directory.CreateDirectory(Path.GetDirectoryName(asset.DestinationPath)??".");
        Exception? lastError=null;
        for(var attempt=1;attempt<=_policy.MaximumAttempts;attempt++)
        {
            try
            {
                await DownloadAttemptAsync(asset,partPath,attempt,progress,cancellationToken).ConfigureAwait(false);
                var(bytes,sha256)=await VerifyAsync(asset,partPath,cancellationToken).ConfigureAwait(false);
                Commit(partPath,asset.DestinationPath);
                return new DownloadResult(true,attempt,bytes,sha256);
            }
            catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}
            catch(Exception ex)
            {
                lastError=ex;
                if(attempt<_policy.MaximumAttempts)
                {
                    // With an InitialRetryDelay of 500 ms, the waits after attempts 1, 2 and 3 are
                    // 500, 1000 and 2000 ms; there is no wait after the final attempt.
                    var multiplier=Math.Pow(2,attempt-1);
                    await Task.Delay(TimeSpan.FromMilliseconds(_policy.InitialRetryDelay.TotalMilliseconds*multiplier),cancellationToken).ConfigureAwait(false);
                }
            }
        }
        SafeDelete(partPath);
        return new DownloadResult(false,_policy.MaximumAttempts,0,null,lastError?.Message);
    }
    private async Task DownloadAttemptAsync(DownloadAsset asset,string partPath,int attempt,IProgress<DownloadProgress>? progress,CancellationToken cancellationToken)
    {
        var existing=File.Exists(partPath)?new FileInfo(partPath).Length:0L;
        using var request=new HttpRequestMessage(HttpMethod.Get,asset.Source);
        if(existing>0)request.Headers.Range=new RangeHeaderValue(existing,null);
        // The timeout token also governs reading and writing the body, so RequestTimeout bounds
        // the whole transfer, not just the headers.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(_policy.RequestTimeout);
        using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,linked.Token).ConfigureAwait(false);
        // A 416 reply means the stored offset is outside the server's file, so the part is
        // discarded and the failed attempt restarts from zero next time.
        if(existing>0&&response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            SafeDelete(partPath);
            throw new InvalidDataException("이어받기 위치를 다시 계산합니다.");
        }
        // A 200 reply to a ranged request carries the whole body, so the stale part is dropped and
        // writing starts from the beginning.
        if(existing>0&&response.StatusCode==HttpStatusCode.OK)
        {
            SafeDelete(partPath);
            existing=0;
        }
        if(response.StatusCode!=HttpStatusCode.OK&&response.StatusCode!=HttpStatusCode.PartialContent)
            throw new HttpRequestException($"다운로드 응답 오류: {(int)response.StatusCode}");
        var mediaType=response.Content.Headers.ContentType?.MediaType??string.Empty;
        // An empty or missing content type passes this check.
        if(asset.RejectTextResponses&&(mediaType.StartsWith("text/",StringComparison.OrdinalIgnoreCase)||mediaType.Contains("json",StringComparison.OrdinalIgnoreCase)||mediaType.Contains("xml",StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException($"영상이 아닌 응답입니다: {mediaType}");
        // The Content-Range total is preferred; otherwise the resumed length is added to
        // Content-Length, e.g. 1000 + 4000 = 5000; the total is null when neither header is
        // present.
        var total=response.Content.Headers.ContentRange?.Length ?? (response.Content.Headers.ContentLength.HasValue ? existing+response.Content.Headers.ContentLength.Value : (long?)null);
        await using var input=await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
        // Append mode places the new bytes after the resumed part, and creates the file when it
        // was deleted.
        await using var output=new FileStream(partPath,FileMode.Append,FileAccess.Write,FileShare.None,bufferSize:128*1024,useAsync:true);
        var buffer=new byte[128*1024];
        var done=existing;
        while(true)
        {
            var read=await input.ReadAsync(buffer.AsMemory(0,buffer.Length),linked.Token).ConfigureAwait(false);
            if(read==0)break;
            await output.WriteAsync(buffer.AsMemory(0,read),linked.Token).ConfigureAwait(false);
            done+=read;
            progress?.Report(new DownloadProgress(done,total,attempt));
        }
        await output.FlushAsync(linked.Token).ConfigureAwait(false);
    }
    private static async Task<(long Bytes,string Sha256)> VerifyAsync(DownloadAsset asset,string partPath,CancellationToken cancellationToken)
    {
        var info=new FileInfo(partPath);
        if(!info.Exists||info.Length<asset.MinimumBytes)throw new InvalidDataException($"파일 크기가 너무 작습니다: {info.Length} bytes");
        if(asset.ExpectedBytes is{} expected&&info.Length!=expected)throw new InvalidDataException($"파일 크기가 다릅니다: {info.Length}/{expected}");
        await using var stream=File.OpenRead(partPath);
        using var sha256=SHA256.Create();
        // The hash is lowercase hex and the comparison ignores case; a blank ExpectedSha256 skips
        // the check.
        var hash=Convert.ToHexString(await sha256.ComputeHashAsync(stream,cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
        if(!string.IsNullOrWhiteSpace(asset.ExpectedSha256)&&!hash.Equals(asset.ExpectedSha256,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("파일 해시가 일치하지 않습니다.");
        return(info.Length,hash);
    }
    private static void Commit(string partPath,string destinationPath)
    {
        // The old destination is parked as ".previous" so it can be restored if the move fails;
        // the exception then reaches the retry loop.
        var previous=destinationPath+".previous";
        SafeDelete(previous);
        if(File.Exists(destinationPath))File.Move(destinationPath,previous);
        try
        {
            File.Move(partPath,destinationPath);
            SafeDelete(previous);
        }
        catch
        {
            if(File.Exists(previous)&&!File.Exists(destinationPath))File.Move(previous,destinationPath);
            throw;
        }
    }
    private static void SafeDelete(string path)
    {
        if(File.Exists(path))File.Delete(path);
    }
}
