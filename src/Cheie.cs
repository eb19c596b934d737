/*
 * Stores, reads and deletes one personal key string as a generic Windows credential under a fixed
 * target, calling advapi32 directly. Citeste can return a value from environment variables
 * instead. Otherwise it decodes the stored blob as UTF-8 and returns an empty string when nothing
 * usable is found. Scrie writes the UTF-8 bytes with local-machine persistence, and Sterge removes
 * the credential. DinText reduces pasted text to the bare key.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Cheia personală (daltelor_sk_…) în Windows Credential Manager — DPAPI,
    /// legată de userul Windows. Tot Win32 minim, fără wrapper terț.
    /// </summary>
    internal static class Cheie
    {
        /// <summary>
        /// Citeste, Scrie and Sterge all use this target together with CRED_TYPE_GENERIC, so a
        /// credential is found only if it matches both.
        /// </summary>
        const string Tinta = @"DALTELOR/brivetro.ro";

        /// <summary>
        /// Mirrors the Win32 CREDENTIAL layout field by field, so do not reorder the fields.
        /// Sequential layout and Unicode strings keep PtrToStructure and CredWrite reading the same
        /// memory shape.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDENTIAL
        {
            public int Flags, Type;
            public string TargetName, Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist, AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias, UserName;
        }

        const int CRED_TYPE_GENERIC = 1;
        const int CRED_PERSIST_LOCAL_MACHINE = 2;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredRead(string target, int type, int flags, out IntPtr credential);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredWrite(ref CREDENTIAL credential, int flags);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredDelete(string target, int type, int flags);
        [DllImport("advapi32.dll")]
        static extern void CredFree(IntPtr buffer);

        public static string Citeste()
        {
            // The stored key is replaced by DALTELOR_CHEIE_PROBA only when DALTELOR_SERVER is also
            // set and both are non-blank.
            var env = Environment.GetEnvironmentVariable("DALTELOR_SERVER");
            if (!string.IsNullOrWhiteSpace(env))
            {
                var proba = Environment.GetEnvironmentVariable("DALTELOR_CHEIE_PROBA");
                if (!string.IsNullOrWhiteSpace(proba)) return proba.Trim();
            }
            // A failed read, such as when no credential is stored, gives "" instead of throwing.
            if (!CredRead(Tinta, CRED_TYPE_GENERIC, 0, out var ptr) || ptr == IntPtr.Zero)
                return "";
            try
            {
                // The struct and blob are copied into managed memory before the finally calls
                // CredFree, so no pointer from ptr is used after the method returns.
                var c = (CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(CREDENTIAL));
                if (c.CredentialBlob == IntPtr.Zero || c.CredentialBlobSize <= 0) return "";
                var byteArray = new byte[c.CredentialBlobSize];
                Marshal.Copy(c.CredentialBlob, byteArray, 0, byteArray.Length);
                // Trim drops whitespace or a line break that was stored along with the key.
                return Encoding.UTF8.GetString(byteArray).Trim();
            }
            finally { CredFree(ptr); }
        }

        public static bool Scrie(string valoare)
        {
            // Null is written as a zero-length blob, which Citeste then reads back as "" because
            // it rejects a size of 0 or less.
            var bytes = Encoding.UTF8.GetBytes(valoare ?? "");
            // The unmanaged buffer is released in finally once CredWrite has returned, whether or
            // not the write succeeded.
            var buf = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, buf, bytes.Length);
                var c = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = Tinta,
                    UserName = "daltelor",
                    CredentialBlobSize = bytes.Length,
                    CredentialBlob = buf,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                };
                // Returns only the success flag; the Win32 error code is kept by SetLastError but
                // is not read here.
                return CredWrite(ref c, 0);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// The result is ignored, so deleting a missing credential passes silently.
        /// </summary>
        public static void Sterge() { CredDelete(Tinta, CRED_TYPE_GENERIC, 0); }

        /// <summary>„daltelor_sk_…" sau linia completă de MCP → doar cheia.</summary>
        public static string DinText(string text)
        {
            // Trace: "x/MCP/abc123/y" matches case-insensitively at the first "/mcp/". Skipping
            // its 5 characters leaves "abc123/y", and the cut below turns that into "abc123". Null
            // or blank input gives "".
            var t = (text ?? "").Trim();
            var i = t.IndexOf("/mcp/", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) t = t.Substring(i + 5);
            // This cut also applies when there is no "/mcp/", so a bare key followed by a space or
            // '?' keeps only the part before it.
            var taie = t.IndexOfAny(new[] { '/', '?', '#', ' ' });
            if (taie >= 0) t = t.Substring(0, taie);
            return t;
        }
    }
}
