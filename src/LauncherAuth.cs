/*
 * Signs a player in or registers a new account by posting JSON to an authentication endpoint,
 * trying each candidate base URL in turn until one gives a usable answer, then asks the base that
 * answered for the display name using the returned session token. The account is kept in two files
 * in a per-user local data folder: a plain JSON metadata file and a vault whose JSON is encrypted
 * with the Windows Data Protection API for the current user. LoadSaved reads both files,
 * SaveAccount writes both, and SignOut clears them, optionally keeping only the UID.
 * WriteLaunchHandoff writes the session for the game into a separate encrypted file. Every file
 * write goes through WriteBytesAtomic, and every stored base passes through NormalizeBase, so an
 * unusable base becomes the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class LauncherAuth
{
    /// <summary>
    /// NormalizeBase returns this base when a URL is missing or rejected, and CandidateBases tries
    /// it second when the preferred base differs.
    /// </summary>
    internal const string DefaultApiBase = "https://auth-gateway.example";
    /// <summary>
    /// CandidateBases always tries this base last; NormalizeBase never falls back to it. The
    /// environment variable CHRONICLE_FALLBACK_API_BASE replaces it when set.
    /// </summary>
    internal static readonly string FallbackApiBase = Environment.GetEnvironmentVariable("CHRONICLE_FALLBACK_API_BASE") ?? "https://203.0.113.10";
    /// <summary>
    /// Anchored at both ends and limited to ASCII digits, so "012345" matches while "12345" and
    /// "1234567" do not.
    /// </summary>
    private static readonly Regex SixDigitUid = new Regex("^[0-9]{6}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Mirrors the native blob, with the byte count first and the pointer second; the sequential
    /// layout keeps that field order for the native calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB
    {
        internal int cbData;
        internal IntPtr pbData;
    }

    /// <summary>
    /// Tells DPAPI never to show a prompt, so a call that would need one fails instead.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x01;

    /// <summary>
    /// Encrypts with a key bound to the current Windows user; no entropy is passed, so any process
    /// running as that user can decrypt the result.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    /// <summary>
    /// The description pointer is zero, so the description stored at encryption is not returned.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    /// <summary>
    /// Releases the output buffer that DPAPI allocates for pDataOut.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Recomputed on every read; all three default file paths below are built on this per-user
    /// local application data folder.
    /// </summary>
    internal static string DataDir
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ChronicleLauncher");
        }
    }

    internal static string MetadataPath { get { return Path.Combine(DataDir, "account.json"); } }
    internal static string VaultPath { get { return Path.Combine(DataDir, "account.vault"); } }
    internal static string HandoffPath { get { return Path.Combine(DataDir, "launch-handoff.dat"); } }

    /// <summary>
    /// The null/empty test runs first, so the regex never sees null.
    /// </summary>
    internal static bool IsValidUid(string uid)
    {
        return !String.IsNullOrEmpty(uid) && SixDigitUid.IsMatch(uid);
    }

    /// <summary>
    /// Null or empty input returns an empty array without calling DPAPI, so an empty payload is
    /// saved as an empty file, and Unprotect later reads that as "no data".
    /// </summary>
    internal static byte[] Protect(byte[] plain)
    {
        if (plain == null || plain.Length == 0)
            return new byte[0];
        DATA_BLOB input = new DATA_BLOB();
        input.cbData = plain.Length;
        // The native API takes a raw pointer, so the bytes are copied to unmanaged memory first.
        input.pbData = Marshal.AllocHGlobal(plain.Length);
        DATA_BLOB output = new DATA_BLOB();
        try
        {
            Marshal.Copy(plain, 0, input.pbData, plain.Length);
            // A failure throws; SaveAccount and WriteLaunchHandoff do not catch it, so their
            // callers see the exception.
            if (!CryptProtectData(
                    ref input,
                    "ChronicleLauncher",
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN,
                    out output))
                throw new IOException("Windows 凭据加密失败。");
            // The result is copied to a managed array before the finally block frees the native
            // buffer.
            byte[] cipher = new byte[output.cbData];
            Marshal.Copy(output.pbData, cipher, 0, output.cbData);
            return cipher;
        }
        finally
        {
            // Input memory came from AllocHGlobal and is freed to match; the output pointer stays
            // zero when the native call fails, so LocalFree runs only on a buffer DPAPI actually
            // returned.
            if (input.pbData != IntPtr.Zero)
                Marshal.FreeHGlobal(input.pbData);
            if (output.pbData != IntPtr.Zero)
                LocalFree(output.pbData);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when decryption fails, for example for a blob from another
    /// Windows user or damaged bytes, so callers treat the file as absent.
    /// </summary>
    internal static byte[] Unprotect(byte[] cipher)
    {
        if (cipher == null || cipher.Length == 0)
            return null;
        DATA_BLOB input = new DATA_BLOB();
        input.cbData = cipher.Length;
        input.pbData = Marshal.AllocHGlobal(cipher.Length);
        DATA_BLOB output = new DATA_BLOB();
        try
        {
            Marshal.Copy(cipher, 0, input.pbData, cipher.Length);
            if (!CryptUnprotectData(
                    ref input,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN,
                    out output))
                return null;
            byte[] plain = new byte[output.cbData];
            Marshal.Copy(output.pbData, plain, 0, output.cbData);
            return plain;
        }
        finally
        {
            if (input.pbData != IntPtr.Zero)
                Marshal.FreeHGlobal(input.pbData);
            if (output.pbData != IntPtr.Zero)
                LocalFree(output.pbData);
        }
    }

    /// <summary>
    /// Writes the full content to a uniquely named file beside the target, then deletes the old
    /// target and moves the new file into its place; the delete is needed because File.Move here
    /// cannot overwrite. Exceptions still reach the caller.
    /// </summary>
    private static void WriteBytesAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The "N" format gives 32 hex digits with no hyphens, so two writers never share a temp
        // name.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }
        finally
        {
            // Removes the temp file when a step after its creation failed; an error in this
            // cleanup is swallowed so it cannot hide the original exception.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Reads metadata first, then lets the vault override it when the UIDs agree. Any read, parse
    /// or decryption failure is swallowed, and whatever was filled in before it is returned.
    /// savedPassword is filled only when the metadata sets RememberPassword, so without a valid
    /// metadata file a password in the vault is never returned.
    /// </summary>
    internal static AccountState LoadSaved(out string savedPassword, string directoryOverride = null)
    {
        savedPassword = "";
        AccountState state = new AccountState();
        // directoryOverride points both files at another folder and keeps their file names.
        string metaPath = directoryOverride == null ? MetadataPath : Path.Combine(directoryOverride, "account.json");
        string vaultPath = directoryOverride == null ? VaultPath : Path.Combine(directoryOverride, "account.vault");
        try
        {
            if (File.Exists(metaPath))
            {
                AccountMetadata meta = Json.Deserialize<AccountMetadata>(File.ReadAllText(metaPath, Encoding.UTF8));
                // Metadata with an invalid UID is ignored completely, including its
                // RememberPassword flag.
                if (meta != null && IsValidUid(meta.uid))
                {
                    state.Uid = meta.uid;
                    state.PlayerName = meta.player_name ?? "";
                    state.ApiBase = NormalizeBase(meta.api_base);
                    state.RememberPassword = meta.remember_password;
                }
            }
            if (File.Exists(vaultPath))
            {
                byte[] plain = Unprotect(File.ReadAllBytes(vaultPath));
                if (plain != null)
                {
                    Dictionary<string, object> obj = Json.Object(Encoding.UTF8.GetString(plain));
                    string uid = Json.String(obj, "uid") ?? "";
                    // The vault counts only when no metadata UID was set or both UIDs match:
                    // metadata 123456 with vault 654321 loads no token, name or password.
                    if (IsValidUid(uid) && (String.IsNullOrEmpty(state.Uid) || uid == state.Uid))
                    {
                        state.Uid = uid;
                        state.SessionToken = Json.String(obj, "sessionToken") ?? "";
                        string apiValue = Json.String(obj, "apiBase");
                        // Empty vault values never overwrite the base or name taken from the
                        // metadata.
                        if (!String.IsNullOrEmpty(apiValue))
                            state.ApiBase = NormalizeBase(apiValue);
                        string playerValue = Json.String(obj, "playerName");
                        if (!String.IsNullOrEmpty(playerValue))
                            state.PlayerName = playerValue;
                        if (state.RememberPassword)
                            savedPassword = Json.String(obj, "password") ?? "";
                    }
                }
            }
        }
        catch (Exception) { }
        return state;
    }

    /// <summary>
    /// Returns without writing when the UID is invalid. Metadata is written before the vault, so if
    /// Protect throws, the new metadata sits beside the old vault.
    /// </summary>
    internal static void SaveAccount(AccountState state, string password, string directoryOverride = null)
    {
        if (state == null || !IsValidUid(state.Uid))
            return;
        string metaPath = directoryOverride == null ? MetadataPath : Path.Combine(directoryOverride, "account.json");
        string vaultPath = directoryOverride == null ? VaultPath : Path.Combine(directoryOverride, "account.vault");
        AccountMetadata meta = new AccountMetadata();
        meta.uid = state.Uid;
        meta.player_name = state.PlayerName ?? "";
        meta.api_base = NormalizeBase(state.ApiBase);
        meta.remember_password = state.RememberPassword;
        // UTF8Encoding(false) writes no byte-order mark.
        WriteBytesAtomic(metaPath, new UTF8Encoding(false).GetBytes(Json.Serialize(meta)));

        Dictionary<string, object> vault = new Dictionary<string, object>();
        vault["uid"] = state.Uid;
        vault["playerName"] = state.PlayerName ?? "";
        vault["sessionToken"] = state.SessionToken ?? "";
        vault["apiBase"] = NormalizeBase(state.ApiBase);
        // ?: binds looser than ??, so this reads RememberPassword ? (password ?? "") : "". When
        // RememberPassword is off, an empty password replaces any password saved earlier.
        vault["password"] = state.RememberPassword ? password ?? "" : "";

        byte[] plain = new UTF8Encoding(false).GetBytes(Json.Serialize(vault));
        WriteBytesAtomic(vaultPath, Protect(plain));
    }

    /// <summary>
    /// Clears the session in memory and keeps the UID only when keepUid is set and the UID is
    /// valid. Each file step has its own try, so a failed delete does not stop the next one.
    /// </summary>
    internal static void SignOut(AccountState state, bool keepUid, string directoryOverride = null)
    {
        string metaPath = directoryOverride == null ? MetadataPath : Path.Combine(directoryOverride, "account.json");
        string vaultPath = directoryOverride == null ? VaultPath : Path.Combine(directoryOverride, "account.vault");
        string handoffPath = directoryOverride == null ? HandoffPath : Path.Combine(directoryOverride, "launch-handoff.dat");
        string keep = keepUid && state != null && IsValidUid(state.Uid) ? state.Uid : "";
        if (state != null)
        {
            state.Uid = keep;
            state.PlayerName = "";
            state.SessionToken = "";
            state.RememberPassword = false;
            state.NewRegistration = false;
        }
        try
        {
            if (File.Exists(vaultPath))
                File.Delete(vaultPath);
        }
        catch (Exception) { }
        try
        {
            if (File.Exists(handoffPath))
                File.Delete(handoffPath);
        }
        catch (Exception) { }
        try
        {
            // A kept UID is saved again with no name, the default base and RememberPassword off,
            // so a later LoadSaved shows only the UID.
            if (!String.IsNullOrEmpty(keep))
            {
                AccountMetadata meta = new AccountMetadata();
                meta.uid = keep;
                meta.player_name = "";
                meta.api_base = DefaultApiBase;
                meta.remember_password = false;
                WriteBytesAtomic(metaPath, new UTF8Encoding(false).GetBytes(Json.Serialize(meta)));
            }
            else if (File.Exists(metaPath))
                File.Delete(metaPath);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Does nothing unless the state exists and reports itself signed in.
    /// </summary>
    internal static void WriteLaunchHandoff(AccountState state, string pathOverride = null, string launcherExePath = null)
    {
        if (state == null || !state.IsSignedIn)
            return;
        string path = pathOverride ?? HandoffPath;
        // Whole seconds since the Unix epoch in UTC; the cast drops the fraction.
        long issued = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        string exePath = launcherExePath;
        if (String.IsNullOrWhiteSpace(exePath))
        {
            try
            {
                // Falls back to this assembly's location when the caller gives no path; any
                // failure leaves the path empty.
                exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            }
            catch (Exception) { exePath = ""; }
        }
        Dictionary<string, object> payload = new Dictionary<string, object>
        {
            {"schema", 1},
            {"uid", state.Uid},
            {"sessionToken", state.SessionToken},
            {"apiBase", NormalizeBase(state.ApiBase)},
            {"playerName", state.PlayerName ?? ""},
            {"newRegistration", state.NewRegistration},
            {"launcherPath", exePath ?? ""},
            {"issuedUtc", issued}
        };
        byte[] plain = new UTF8Encoding(false).GetBytes(Json.Serialize(payload));
        byte[] cipher = Protect(plain);
        WriteBytesAtomic(path, cipher);
        // Cleared only after the write succeeds, so a handoff that throws leaves the flag set for
        // the next attempt.
        state.NewRegistration = false;
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be decrypted.
    /// </summary>
    internal static Dictionary<string, object> ReadLaunchHandoffForTest(string path)
    {
        if (!File.Exists(path))
            return null;
        byte[] plain = Unprotect(File.ReadAllBytes(path));
        if (plain == null)
            return null;
        return Json.Object(Encoding.UTF8.GetString(plain));
    }

    /// <summary>
    /// Trims whitespace and then every trailing slash before Patcher.SafeUrl checks the result, so
    /// " base// " is checked as "base". The value SafeUrl gives back is returned only when it
    /// accepts the input; otherwise the default base is returned.
    /// </summary>
    internal static string NormalizeBase(string url)
    {
        if (!String.IsNullOrWhiteSpace(url))
        {
            string safe;
            if (Patcher.SafeUrl(url.Trim().TrimEnd('/'), out safe))
                return safe;
        }
        return DefaultApiBase;
    }

    /// <summary>
    /// Returns one to three bases: the normalized preferred base, then the default, then the
    /// fallback, skipping repeats without regard to case. A null preference normalizes to the
    /// default, giving [default, fallback].
    /// </summary>
    private static List<string> CandidateBases(string preferred)
    {
        List<string> list = new List<string>();
        string normalized = NormalizeBase(preferred);
        list.Add(normalized);
        if (!String.Equals(normalized, DefaultApiBase, StringComparison.OrdinalIgnoreCase))
            list.Add(DefaultApiBase);
        if (!String.Equals(normalized, FallbackApiBase, StringComparison.OrdinalIgnoreCase))
            list.Add(FallbackApiBase);
        return list;
    }

    internal static async Task<AuthResponse> LoginAsync(HttpClient client, string uid, string password, long clientBuild, string preferredBase, CancellationToken token)
    {
        // Null or whitespace becomes "", so Trim cannot fail and the UID check rejects it.
        if (String.IsNullOrWhiteSpace(uid))
        {
            uid = "";
        }
        uid = uid.Trim();
        if (!IsValidUid(uid))
            return new AuthResponse { Ok = false, Error = "观测者编号为六位数字，请输入正确编号或创建新身份。" };
        // The password is not trimmed; only emptiness is checked here.
        if (String.IsNullOrEmpty(password))
            return new AuthResponse { Ok = false, Error = "请输入密码。" };
        Dictionary<string, object> body = new Dictionary<string, object>
        {
            {"mode", "login"},
            {"client", "unreal"},
            {"uid", uid},
            {"password", password},
            {"clientBuild", clientBuild},
            {"map", "ER_Limgrave_FirstStep_Fidelity"}
        };
        AuthResponse response = await PostAuthAsync(client, body, preferredBase, token).ConfigureAwait(false);
        if (!response.Ok)
            return response;
        // The server must return exactly the UID that was sent (ordinal comparison); any other
        // answer is rejected.
        if (!String.Equals(response.Uid, uid))
            return new AuthResponse { Ok = false, Error = "服务器认证响应不完整，请重试。" };
        // The name is asked for at the base that actually answered. When it comes back null or
        // empty, the "" set by PostAuthAsync stays.
        string playerName = await TryFetchPlayerNameAsync(client, response.ApiBase, response.SessionToken, token).ConfigureAwait(false);
        if (!String.IsNullOrEmpty(playerName))
            response.PlayerName = playerName;
        return response;
    }

    /// <summary>
    /// Sends no UID; the server assigns one. The length check (at least six characters) runs before
    /// the match check. The NewRegistration flag set on success is what WriteLaunchHandoff later
    /// passes to the game.
    /// </summary>
    internal static async Task<AuthResponse> RegisterAsync(HttpClient client, string password, string confirm, long clientBuild, string preferredBase, CancellationToken token)
    {
        if (String.IsNullOrEmpty(password) || password.Length < 6)
            return new AuthResponse { Ok = false, Error = "密码至少需要 6 位。" };
        if (password != confirm)
            return new AuthResponse { Ok = false, Error = "两次输入的密码不一致。" };
        Dictionary<string, object> body = new Dictionary<string, object>
        {
            {"mode", "register"},
            {"client", "unreal"},
            {"password", password},
            {"clientBuild", clientBuild},
            {"map", "ER_Limgrave_FirstStep_Fidelity"}
        };
        AuthResponse response = await PostAuthAsync(client, body, preferredBase, token).ConfigureAwait(false);
        if (response.Ok)
            response.NewRegistration = true;
        return response;
    }

    /// <summary>
    /// Serializes once and tries each candidate in order. It moves on when the default base answers
    /// 403, 404 or 451 with an empty or unparseable body, when a 2xx body does not parse, or when
    /// anything other than cancellation of token throws, the client's own timeout included. It
    /// stops at the first other non-2xx, or at a 2xx that lacks a token or a valid UID.
    /// Cancellation of token is rethrown and ends the whole loop.
    /// </summary>
    private static async Task<AuthResponse> PostAuthAsync(HttpClient client, Dictionary<string, object> body, string preferredBase, CancellationToken token)
    {
        string json = Json.Serialize(body);
        foreach (string baseUrl in CandidateBases(preferredBase))
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/ue/auth"))
                {
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("X-Chronicle-Client", "Unreal");
                    request.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
                    using (HttpResponseMessage httpResponse = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                    {
                        string raw = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Dictionary<string, object> obj = null;
                        try
                        {
                            // A body that is not JSON, such as an HTML page, leaves obj null
                            // instead of throwing.
                            obj = Json.Object(raw);
                        }
                        catch (Exception)
                        {
                        }
                        int status = (int)httpResponse.StatusCode;
                        // The skip applies only to the default base: a 404 with an empty body
                        // there moves on, but the same 404 with an "error" field is returned as
                        // the failure.
                        if (baseUrl.StartsWith(DefaultApiBase, StringComparison.OrdinalIgnoreCase)
                            && (status == 403 || status == 404 || status == 451)
                            && (obj == null || obj.Count == 0))
                            continue;
                        if (status < 200 || status >= 300)
                        {
                            string err = Json.String(obj, "error");
                            if (String.IsNullOrWhiteSpace(err))
                                err = "认证失败（HTTP " + status + "）";
                            return new AuthResponse { Ok = false, Error = err };
                        }
                        if (obj == null)
                            continue;
                        string sessionToken = Json.String(obj, "sessionToken");
                        string serverUid = Json.String(obj, "uid");
                        if (String.IsNullOrEmpty(sessionToken) || !IsValidUid(serverUid))
                            return new AuthResponse { Ok = false, Error = "认证响应不完整，请稍后重试。" };
                        AuthResponse ok = new AuthResponse();
                        ok.Ok = true;
                        ok.Uid = serverUid;
                        ok.SessionToken = sessionToken;
                        // Records the base that answered, so the profile request and the saved
                        // state use that server.
                        ok.ApiBase = baseUrl;
                        ok.PlayerName = "";
                        return ok;
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception) { }
        }
        // Reached only when every candidate was skipped or threw.
        return new AuthResponse { Ok = false, Error = "无法连接认证服务器，请检查网络。" };
    }

    /// <summary>
    /// Returns null when there is no token, on a non-2xx status, when the body parses to null, or
    /// on any exception, cancellation included, because the catch takes every Exception. Returns ""
    /// when "profile" is missing, is not an object or has no name; otherwise returns the trimmed
    /// name.
    /// </summary>
    internal static async Task<string> TryFetchPlayerNameAsync(HttpClient client, string apiBase, string sessionToken, CancellationToken token)
    {
        if (String.IsNullOrEmpty(sessionToken))
            return null;
        string url = NormalizeBase(apiBase) + "/api/ue/profile";
        Dictionary<string, object> body = new Dictionary<string, object>
        {
            {"mode", "load"},
            {"map", "ER_Limgrave_FirstStep_Fidelity"},
            {"client", "unreal"},
            {"sessionToken", sessionToken}
        };
        try
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("X-Chronicle-Client", "Unreal");
                request.Content = new StringContent(Json.Serialize(body), new UTF8Encoding(false), "application/json");
                using (HttpResponseMessage httpResponse = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    if (!httpResponse.IsSuccessStatusCode)
                        return null;
                    string raw = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> root = Json.Object(raw);
                    if (root == null)
                        return null;
                    object profileObj;
                    if (root.TryGetValue("profile", out profileObj) && profileObj is Dictionary<string, object>)
                    {
                        string name = Json.String((Dictionary<string, object>)profileObj, "playerName");
                        return name == null ? "" : name.Trim();
                    }
                    return "";
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
