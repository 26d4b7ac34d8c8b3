/// <summary>
/// Parses the arguments, fetches the manifest envelope and reads the public key, then passes both
/// to AtomicPatchApplier with a fixed application identifier and a download policy. It prints
/// progress reports as percentages. It returns 0 on success or when nothing changed, 1 on a failed
/// patch or any thrown exception, and 2 on bad arguments.
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (!Arguments.TryParse(args, out var options, out var error))
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine("사용법: Briritra.Next.Updater --manifest URL --public-key FILE --install-root DIR --state FILE --platform Windows|MacOS");
            return 2;
        }
        // Disabling the client-wide timeout keeps HttpClient from cancelling a long download
        // partway through.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            Console.WriteLine("[BRIRITRA] 패치 정보를 확인합니다.");
            var envelope = Briritra.Next.Core.Patching.PatchManifestCodec.DeserializeEnvelope(await http.GetStringAsync(options!.ManifestUrl));
            using var publicKey = Briritra.Next.Core.Patching.PatchManifestCodec.ImportPublicKey(await File.ReadAllTextAsync(options.PublicKeyPath));
            var progress = new Progress<Briritra.Next.Core.Downloads.DownloadProgress>(value =>
            {
                // A missing or zero total yields 0; for example, 512 of 2048 bytes prints 25.0%.
                var percent = value.TotalBytes is > 0 ? value.ReceivedBytes * 100d / value.TotalBytes.Value : 0d;
                Console.WriteLine($"[BRIRITRA] 다운로드 {percent:0.0}% ({value.ReceivedBytes:N0} bytes, 시도 {value.Attempt})");
            });
            var result = await new Briritra.Next.Core.Patching.AtomicPatchApplier(http, new Briritra.Next.Core.Downloads.DownloadPolicy(
                3,
                TimeSpan.FromMinutes(10),
                TimeSpan.FromSeconds(2)))
                .ApplyAsync(envelope, publicKey, "kr.briritra.learningstudio.next", options.Platform, options.InstallRoot, options.StatePath, progress);
            if (!result.Succeeded) { Console.Error.WriteLine("[BRIRITRA] 패치 실패: " + result.Error); return 1; }
            Console.WriteLine(result.Changed ? $"[BRIRITRA] {result.ReleaseId} 패치 완료 ({result.AppliedPackageCount}개 파일)" : "[BRIRITRA] 이미 최신 버전입니다.");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("[BRIRITRA] 업데이트 확인 실패: " + exception.Message);
            return 1;
        }
    }
}

internal sealed record Arguments(Uri ManifestUrl, string PublicKeyPath, string InstallRoot, string StatePath, Briritra.Next.Core.Patching.PatchPlatform Platform)
{
    public static bool TryParse(string[] args, out Arguments? options, out string error)
    {
        options = null; error = string.Empty;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read as name/value pairs. An odd count or a name without "--" fails. A
        // repeated name keeps its last value, and names match case-insensitively.
        for (var index = 0; index < args.Length; index += 2)
        {
            if (index + 1 >= args.Length || !args[index].StartsWith("--", StringComparison.Ordinal)) { error = "인수가 올바르지 않습니다."; return false; }
            values[args[index][2..]] = args[index + 1];
        }
        // The manifest must be an absolute https URL. Platform parses case-insensitively, but
        // Unknown and Any are rejected because an install targets one concrete platform.
        if (!(values.TryGetValue("manifest", out var manifest) && Uri.TryCreate(manifest, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && values.TryGetValue("public-key", out var key) && values.TryGetValue("install-root", out var root) && values.TryGetValue("state", out var state)
            && values.TryGetValue("platform", out var platformValue) && Enum.TryParse(platformValue, true, out Briritra.Next.Core.Patching.PatchPlatform platform)
            && platform != Briritra.Next.Core.Patching.PatchPlatform.Unknown && platform != Briritra.Next.Core.Patching.PatchPlatform.Any))
        { error = "필수 인수가 없거나 잘못되었습니다."; return false; }
        // Reached only when every required value was found and valid.
        options = new(uri, key, root, state, platform); return true;
    }
}
