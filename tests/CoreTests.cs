/*
 * The rules under the jobs: the updater's argument checks, the downloader's resume and give-up
 * paths, and device identity hashing.
 */
using System.Net;
using System.Net.Http.Headers;
using Briritra.Next.Core.Downloads;
using Briritra.Next.Core.Security;

namespace Briritra.Next.Tests;

public sealed class CoreTests
{
    [Fact]
    public void ArgumentsRejectAnHttpManifestAndThePlatformAny()
    {
        static bool Parse(string url, string platform) => Arguments.TryParse(
            ["--manifest", url, "--public-key", "key.pem", "--install-root", "app", "--state", "state.json", "--platform", platform], out _, out _);

        Assert.True(Parse("https://updates.test/manifest.json", "windows"));
        Assert.False(Parse("http://updates.test/manifest.json", "Windows"));
        Assert.False(Parse("https://updates.test/manifest.json", "Any"));
    }

    [Fact]
    public async Task DownloaderResumesAPartFileWithARangeRequest()
    {
        var body = Enumerable.Range(0, 3000).Select(value => (byte)value).ToArray();
        var destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "video.bin");
        File.WriteAllBytes(destination + ".part", body[..1000]);
        using var http = new HttpClient(new StubHandler(request =>
        {
            Assert.Equal(1000, request.Headers.Range!.Ranges.Single().From);
            var content = new ByteArrayContent(body[1000..]);
            content.Headers.ContentRange = new ContentRangeHeaderValue(1000, 2999, 3000);
            return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content };
        }));

        var result = await new ResilientDownloadManager(http).DownloadAsync(new DownloadAsset(new Uri("https://files.test/video.bin"), destination, ExpectedBytes: 3000));

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(body, File.ReadAllBytes(destination));
    }

    [Fact]
    public async Task DownloaderGivesUpWithTheLastErrorAfterItsAttempts()
    {
        var destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "video.bin");
        var requests = 0;
        using var http = new HttpClient(new StubHandler(_ => new HttpResponseMessage(++requests == 1 ? HttpStatusCode.NotFound : HttpStatusCode.InternalServerError)));

        var result = await new ResilientDownloadManager(http, new DownloadPolicy(2, TimeSpan.FromSeconds(30), TimeSpan.Zero))
            .DownloadAsync(new DownloadAsset(new Uri("https://files.test/video.bin"), destination));

        Assert.False(result.Succeeded);
        Assert.Equal(2, requests);
        Assert.Contains("500", result.Error);
        Assert.False(File.Exists(destination + ".part"));
    }

    [Fact]
    public void DeviceIdentityDropsBlanksAndThrowsWhenNoneRemain()
    {
        byte[] salt = [1, 2, 3];

        Assert.Equal(DeviceIdentity.HashFingerprint(["A", "B"], salt), DeviceIdentity.HashFingerprint([" a ", "", "b"], salt));
        Assert.Throws<InvalidOperationException>(() => DeviceIdentity.HashFingerprint(["", " "], salt));
    }
}
