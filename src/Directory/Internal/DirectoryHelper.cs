/*
 * Copies the native helper and its 64-byte signature to a destination, then verifies the copy. The
 * source is either a given helper, which is verified first so its hash becomes the expected hash,
 * or the embedded Windows x64 resource. VerifyAsync hashes the file with SHA-256, optionally
 * compares that hash, and checks an ECDSA signature over it with an embedded public key. It
 * returns the hex hash.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Dalvotec.Directory.Internal;

internal static class DirectoryHelper
{
    internal static async Task<string> StageAsync(string? source, string destination,
        CancellationToken token)
    {
        // Without a source only the embedded helper can be used, so this path is limited to
        // Windows x64.
        if (source is null && (!OperatingSystem.IsWindows() ||
                RuntimeInformation.ProcessArchitecture != Architecture.X64))
            throw new PlatformNotSupportedException("This SDK embeds a Windows x64 directory helper.");
        string? expected = source is null ? null : await VerifyAsync(source, null, token).ConfigureAwait(false);
        // The empty suffix copies the helper to destination, and ".sig" copies the signature to
        // destination plus ".sig".
        foreach (string suffix in new[] { "", ".sig" })
        {
            string? path = source is null ? null : suffix.Length == 0 ? source : SignaturePath(source);
            if (path is not null) DirectoryFiles.RejectLink(path);
            await using Stream input = path is null
                ? typeof(DirectoryHelper).Assembly.GetManifestResourceStream(
                    "Dalvotec.Windows.Dalvotec.Directory.Helper.exe" + suffix) ??
                    throw new FileNotFoundException("The SDK has no embedded Windows x64 helper.")
                : File.OpenRead(path);
            // CreateNew makes staging fail if either destination file already exists.
            await using FileStream output = new(destination + suffix, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            if (suffix.Length == 0) await input.CopyToAsync(output, token).ConfigureAwait(false);
            else
            {
                // Only a 64-byte signature is copied; any other length throws before output is
                // written.
                if (input.Length != 64) throw new CryptographicException(
                    "The native helper signature is invalid.");
                byte[] signature = new byte[64];
                await input.ReadExactlyAsync(signature, token).ConfigureAwait(false);
                await output.WriteAsync(signature, token).ConfigureAwait(false);
            }
            output.Flush(true);
        }
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(destination, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // With a source, the copy must hash the same as the verified source, so a source changed
        // between the two reads fails here.
        return await VerifyAsync(destination, expected, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Inside a macOS bundle, X.app/Contents/MacOS/helper maps to
    /// X.app/Contents/Resources/helper.sig. Any other path just gets ".sig" appended.
    /// </summary>
    internal static string SignaturePath(string helperPath)
    {
        DirectoryInfo parent = new(Path.GetDirectoryName(helperPath)!);
        return OperatingSystem.IsMacOS() && parent.Name == "MacOS" && parent.Parent?.Name == "Contents" &&
                parent.Parent.Parent?.Name.EndsWith(".app", StringComparison.Ordinal) == true
            ? Path.Combine(parent.Parent.FullName, "Resources", Path.GetFileName(helperPath) + ".sig")
            : helperPath + ".sig";
    }

    internal static async Task<string> VerifyAsync(string path, string? expectedHash,
        CancellationToken cancellationToken)
    {
        DirectoryFiles.RejectLink(path);
        string signaturePath = SignaturePath(path);
        DirectoryFiles.RejectLink(signaturePath);
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // ToHexString gives uppercase, which is why the comparison below ignores case.
        string actual = Convert.ToHexString(hash);
        if (expectedHash is not null && !string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The native helper does not match this transaction.");
        await using FileStream signatureFile = File.OpenRead(signaturePath);
        if (signatureFile.Length != 64)
            throw new CryptographicException("The native helper signature is invalid.");
        byte[] signature = new byte[64];
        await signatureFile.ReadExactlyAsync(signature, cancellationToken).ConfigureAwait(false);
        using Stream publicKey = typeof(DirectoryHelper).Assembly.GetManifestResourceStream(
            "Dalvotec.Directory.Helper.PublicKey") ?? throw new InvalidOperationException(
            "The SDK has no native helper verification key. Build with signed helper assets.");
        using MemoryStream keyStream = new();
        publicKey.CopyTo(keyStream);
        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(keyStream.ToArray(), out _);
        // A 256-bit key and the fixed-field format mean the 64-byte signature holds two 32-byte
        // halves. Any other key size is rejected.
        if (ecdsa.KeySize != 256 || !ecdsa.VerifyHash(hash, signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new CryptographicException(
            "The native helper signature is not trusted.");
        return actual;
    }
}
