/*
 * Checks a signed release announcement and the downloaded package, then runs an upgrade as ordered
 * steps with recovery. Verify checks the ECDSA signature over the raw payload bytes before reading
 * any field, then rejects the release on channel, version, replay, time window, address, size or
 * digest grounds. VerifyFile checks the downloaded file against the ReleaseInfo that Verify
 * returns. RepairTransaction.Run calls the supplied steps in a fixed order and rolls back if a
 * step fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace ElevateAdmin;

public record ReleaseInfo(int schema, string version, long sequence, string issuedAt,
    string expiresAt,string platform,string url,string sha256,long size,string channel="stable");
public static class ReleaseVerifier
{
    public const long MaxPackageSize=200L*1024*1024;
    public static ReleaseInfo Verify(string envelope,string publicKey,string server,
        string currentVersion,long minimumSequence=0,string expectedChannel="stable")
    {
        // The length is checked before parsing, so an oversized envelope is never parsed.
        if(envelope.Length>32768) throw new InvalidDataException("Manifest exceeds size limit");
        using var document=JsonDocument.Parse(envelope); var root=document.RootElement;
        byte[] payload=Convert.FromBase64String(root.GetProperty("payload").GetString()!);
        byte[] signature=Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        var ecdsa=SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA"); ecdsa.Init(false,(AsymmetricKeyParameter)new PemReader(new StringReader(publicKey)).ReadObject()); ecdsa.BlockUpdate(payload,0,payload.Length);
        // The signature covers the exact payload bytes, and nothing is deserialized until it
        // passes; P1363 format means a raw r||s concatenation, not DER.
        if(!ecdsa.VerifySignature(signature))
            throw new CryptographicException("Release signature rejected");
        var release=JsonSerializer.Deserialize<ReleaseInfo>(payload)
            ?? throw new InvalidDataException("Missing manifest payload");
        if(release.channel!=expectedChannel||!new[]{"stable","beta","canary"}.Contains(release.channel))
            throw new InvalidDataException("Release channel mismatch");
        // Sequence must strictly exceed minimumSequence, so an already-seen sequence is refused.
        // Versions compare numerically: 1.2.10 is newer than a current 1.2.9.
        if(release.schema!=1||release.platform!="windows-x64"||
            release.sequence<=minimumSequence||!Regex.IsMatch(release.version??"",@"^\d+\.\d+\.\d+$")||
            !Version.TryParse(release.version,out var releaseVersion)||
            releaseVersion<=Version.Parse(currentVersion))
            throw new InvalidDataException("Release is incompatible, replayed or not newer");
        // issuedAt may run up to five minutes ahead of the clock. Expiry must be in the future,
        // after issuedAt and at most 45 days later, so a 46-day window fails.
        if(!DateTimeOffset.TryParse(release.issuedAt,out var issued)||
            !DateTimeOffset.TryParse(release.expiresAt,out var expires)||
            issued>DateTimeOffset.UtcNow.AddMinutes(5)||expires<=DateTimeOffset.UtcNow||
            expires<=issued||expires-issued>TimeSpan.FromDays(45))
            throw new InvalidDataException("Release validity window rejected");
        var serverUri=IdentityStore.ServerUri(server); var packageUri=new Uri(release.url);
        // The package must use https on the server's authority, with no credentials, query or
        // fragment, and exactly the versioned path, e.g.
        // /downloads/releases/ElevateAdminSetup-1.2.10.exe.
        if(packageUri.Scheme!="https"||packageUri.Authority!=serverUri.Authority||
            packageUri.UserInfo.Length>0||packageUri.Query.Length>0||packageUri.Fragment.Length>0||
            packageUri.AbsolutePath!="/downloads/releases/ElevateAdminSetup-"+release.version+".exe")
            throw new InvalidDataException("Release URL outside trusted portal");
        // Size must be 1024 bytes to 200 MiB. The digest must be exactly 64 lowercase hex
        // characters, the form that VerifyFile decodes.
        if(release.size<1024||release.size>MaxPackageSize||release.sha256.Length!=64||
            release.sha256.Any(c=>!Uri.IsHexDigit(c))||release.sha256!=release.sha256.ToLowerInvariant())
            throw new InvalidDataException("Invalid release size or digest");
        return release;
    }
    public static void VerifyFile(string path,ReleaseInfo release)
    {
        ProtectedFiles.RejectLinks(path);
        using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Length is compared first; the hash comparison takes constant time regardless of where
        // bytes differ.
        if(file.Length!=release.size||!CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(file),Convert.FromHexString(release.sha256)))
            throw new CryptographicException("Package digest mismatch");
    }
}
public sealed record RepairOperations(Action Prepare,Action Stop,Func<Task> Install,
    Func<Task> StartAndVerify,Action Commit,Action Restore,Action RestartPrevious,Action Cleanup);
public static class RepairTransaction
{
    public static async Task Run(RepairOperations steps)
    {
        // Prepare runs outside the try, so if it fails the error propagates with no restore or
        // restart.
        steps.Prepare();
        bool mutationAttempted=false;
        try
        {
            steps.Stop();
            // This is set only once Stop returns. If Stop throws, Restore is skipped but
            // RestartPrevious still runs.
            mutationAttempted=true;
            await steps.Install(); await steps.StartAndVerify(); steps.Commit();
        }
        catch(Exception failure)
        {
            try
            {
                if(mutationAttempted)steps.Restore();
                steps.RestartPrevious();
            }
            catch(Exception recovery)
            {
                // Both the original and the recovery exception are carried together.
                throw new AggregateException(
                    "Upgrade failed and recovery could not complete. Previous payload backups are retained.",
                    failure,recovery);
            }
            // A recovered failure still rethrows the original exception unchanged.
            throw;
        }
        // Cleanup runs only after Commit, and its errors are ignored so a finished upgrade is not
        // reported as failed.
        try { steps.Cleanup(); } catch { }
    }
}
