/*
 * Wraps the NVIDIA driver settings store, reaching each driver function by looking up its id
 * through nvapi_QueryInterface and calling it as a delegate. Open must succeed before any other
 * member is used: it resolves every function, starts nvapi, creates a session and loads the stored
 * profiles into it. The lookup, create, setting and delete methods then work on profile handles
 * inside that one session, and Save writes pending changes back to the driver. Each driver call
 * records its status in a shared field exposed as LastCode, and the application struct shape that
 * the driver accepts is found by trial once and then reused.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// The NVIDIA driver settings store, reached through the nvapi driver settings (DRS) functions.
/// </summary>
public sealed class NvapiDrs : INvidiaDrs, IDisposable
{
    // Function ids from the public nvapi interface table (nvapi_QueryInterface ids).
    private const uint IdInit = 0x0150E828;
    private const uint IdCreateSession = 0x0694D52E;
    private const uint IdDestroySession = 0xDAD9CFF8;
    private const uint IdLoad = 0x375DBD6B;
    private const uint IdSave = 0xFCBC7E14;
    private const uint IdFindApp = 0xEEE566B2;
    private const uint IdProfileInfo = 0x61CD6FD6;
    private const uint IdFindProfile = 0x7E4A9A0B;
    private const uint IdCreateProfile = 0xCC176068;
    private const uint IdCreateApp = 0x4347A9DE;
    private const uint IdGetSetting = 0x73BF8338;
    private const uint IdSetSetting = 0x577DD202;
    private const uint IdRestore = 0x53F0381E;
    private const uint IdDeleteProfile = 0x17093206;
    /// <summary>
    /// 4096 bytes holds 2048 UTF-16 units, so a string written here fits at most 2047 characters
    /// plus its terminator.
    /// </summary>
    private const int Str = 4096;                 // NvAPI_UnicodeString
    /// <summary>
    /// 4116 bytes: a 4-byte version word, the 4096-byte name at offset 4, then 16 more bytes.
    /// </summary>
    private const int ProfileSize = Str + 20;
    private const int AppSizeV4 = 16396;          // the V4 application struct
    private const int SettingSize = 12320;        // 0x3020
    /// <summary>
    /// The driver checks the struct size in the low word and the version in the high word, so 4116
    /// | 0x10000 gives 0x11014, version 1.
    /// </summary>
    private const uint ProfileVer = ProfileSize | 65536u;
    private const uint SettingVer = SettingSize | 65536u;
    private const int SettingIdOffset = Str + 4;          // the setting id
    private const int SettingTypeOffset = Str + 8;        // 0 = DWORD, 1 = ASCII, 2 = Unicode
    private const int SettingLocationOffset = Str + 12;   // 0 = the profile, 1 = the global default
    /// <summary>
    /// 4096 + 4 + 4120 = 8220 bytes into the setting struct.
    /// </summary>
    private const int CurrentValueOffset = Str + 4 + 4120; // the one a game on this PC is handed
    private const int ERROR_INCOMPATIBLE_STRUCT_VERSION = -9;
    private const int ERROR_ACCESS_DENIED = -137;
    /// <summary>
    /// The open driver session; it is zero before Open succeeds and again after Dispose.
    /// </summary>
    private IntPtr _session;
    /// <summary>
    /// Kept in a field so that Dispose can end the session created by Open.
    /// </summary>
    private SessionFn _destroy;

    // ---------------------------------------------------------------
    // NVAPI function table
    // ---------------------------------------------------------------
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InitFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateSessionFn(out IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionFn(IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FindAppFn(IntPtr session, IntPtr appName, out IntPtr profile, IntPtr app);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ProfileFn(IntPtr session, IntPtr profile, IntPtr info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FindProfileFn(IntPtr session, IntPtr name, out IntPtr profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateProfileFn(IntPtr session, IntPtr info, out IntPtr profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateAppFn(IntPtr session, IntPtr profile, IntPtr app);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetSettingFn(IntPtr session, IntPtr profile, uint id, IntPtr setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetSettingFn(IntPtr session, IntPtr profile, IntPtr setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RestoreSettingFn(IntPtr session, IntPtr profile, uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteProfileFn(IntPtr session, IntPtr profile);

    private SessionFn _load, _save;
    private FindAppFn _findApp;
    private ProfileFn _profileInfo;
    private FindProfileFn _findProfile;
    private CreateProfileFn _createProfile;
    private CreateAppFn _createApp;
    private GetSettingFn _get;
    private SetSettingFn _set;
    private RestoreSettingFn _restore;
    private DeleteProfileFn _delete;
    /// <summary>
    /// The status of the most recent driver call from the lookup, create, setting and delete
    /// methods; Save reports its status through its error text instead.
    /// </summary>
    private int _lastCode;

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr QueryInterface(uint id);

    /// <summary>
    /// Returns null when the driver exposes no function for the id, so Open can reject a driver
    /// that lacks a feature before it calls anything.
    /// </summary>
    private static T? Fn<T>(uint id) where T : class
    {
        var ptr = QueryInterface(id);
        return ptr == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(ptr, typeof(T)) as T;
    }

    /// <summary>
    /// Resolves all functions before initializing, so a missing one fails early with no session to
    /// clean up; the order init, create session, load is the order the driver needs.
    /// </summary>
    public bool Open(out string error)
    {
        error = "";
        try
        {
            var init = Fn<InitFn>(IdInit);
            var create = Fn<CreateSessionFn>(IdCreateSession);
            _destroy = Fn<SessionFn>(IdDestroySession)!;
            _load = Fn<SessionFn>(IdLoad)!;
            _save = Fn<SessionFn>(IdSave)!;
            _findApp = Fn<FindAppFn>(IdFindApp)!;
            _profileInfo = Fn<ProfileFn>(IdProfileInfo)!;
            _findProfile = Fn<FindProfileFn>(IdFindProfile)!;
            _createProfile = Fn<CreateProfileFn>(IdCreateProfile)!;
            _createApp = Fn<CreateAppFn>(IdCreateApp)!;
            _get = Fn<GetSettingFn>(IdGetSetting)!;
            _set = Fn<SetSettingFn>(IdSetSetting)!;
            _restore = Fn<RestoreSettingFn>(IdRestore)!;
            _delete = Fn<DeleteProfileFn>(IdDeleteProfile)!;
            // The null-forgiving operators above only silence the compiler, so this check is what
            // guarantees every delegate field is non-null after a true return.
            if (init is null || create is null || _destroy is null || _load is null || _save is null ||
                _findApp is null || _profileInfo is null || _findProfile is null || _createProfile is null ||
                _createApp is null || _get is null || _set is null || _restore is null || _delete is null)
            {
                error = "O driver da NVIDIA deste PC não tem os recursos de perfil que o SuperPack usa.";
                return false;
            }
            if (init() != 0) { error = "Não achei o driver da NVIDIA neste PC."; return false; }
            // A zero status paired with a null handle is treated as a failure too.
            if (create(out _session) != 0 || _session == IntPtr.Zero)
            { error = "O driver da NVIDIA não abriu o banco de perfis."; return false; }
            // A session whose profiles failed to load is destroyed and cleared here, so Dispose
            // has nothing left to release.
            var loaded = _load(_session);
            if (loaded != 0)
            {
                _destroy(_session);
                _session = IntPtr.Zero;
                error = $"O driver da NVIDIA não deixou ler os perfis (código {loaded}).";
                return false;
            }
            return true;
        }
        catch (DllNotFoundException)
        {
            // QueryInterface throws this when nvapi64.dll cannot be loaded, meaning no NVIDIA
            // driver is present.
            error = "Este PC não tem placa NVIDIA (ou o driver dela não está instalado).";
            return false;
        }
        catch (Exception ex)
        {
            error = "Não deu para abrir os perfis da NVIDIA: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Zeroes the block in 4-byte steps; every size used here is a multiple of four, so every byte
    /// starts at zero and unset struct fields reach the driver as 0.
    /// </summary>
    private static IntPtr Alloc(int size)
    {
        var p = Marshal.AllocHGlobal(size);
        for (var i = 0; i < size; i += 4) Marshal.WriteInt32(p, i, 0);
        return p;
    }

    // Writes a null-terminated UTF-16 string into a fixed-size driver buffer.
    private static void WriteWide(IntPtr buf, int offset, string text)
    {
        // Capping at 2047 characters leaves room for the terminator: 2047 × 2 + 2 = 4096 bytes,
        // exactly one Str buffer.
        var max = Math.Min(text.Length, 2047);
        for (var i = 0; i < max; i++) Marshal.WriteInt16(buf, offset + i * 2, text[i]);
        Marshal.WriteInt16(buf, offset + max * 2, 0);
    }

    private static string ReadWide(IntPtr buf, int offset)
    {
        var sb = new StringBuilder();
        // Stops at the first zero unit or after 2048 units, so the read never goes past a
        // Str-sized field.
        for (var i = 0; i < 2048; i++)
        {
            var ch = Marshal.ReadInt16(buf, offset + i * 2);
            if (ch == 0) break;
            sb.Append((char)ch);
        }
        return sb.ToString();
    }

    // What the profile is called, read from the store rather than assumed, so the UI can name it.
    private DrsProfile? Describe(IntPtr handle)
    {
        // The version word goes in first because the driver rejects a struct whose version it does
        // not match.
        var info = Alloc(ProfileSize);
        try
        {
            Marshal.WriteInt32(info, 0, (int)ProfileVer);
            var code = _profileInfo(_session, handle, info);
            _lastCode = code;
            if (code != 0) return null;
            // The name is read at offset 4, and a nonzero int at Str + 8 becomes the third
            // DrsProfile argument.
            return new DrsProfile(handle, ReadWide(info, 4), Marshal.ReadInt32(info, SettingTypeOffset) != 0);
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// Finds the profile an executable belongs to, returning null when it has none or when every
    /// struct shape is refused.
    /// </summary>
    public DrsProfile? FindByExe(string exeName)
    {
        var name = Alloc(Str);
        try
        {
            WriteWide(name, 0, exeName);
            // The first call tries every shape from the newest; once one has worked, later calls
            // start at that shape.
            for (var i = _appShape < 0 ? 0 : _appShape; i < AppShapes.Length; i++)
            {
                var sz = AppShapes[i].Item1;
                var ver = AppShapes[i].Item2;
                var app = Alloc(sz);
                try
                {
                    Marshal.WriteInt32(app, 0, (int)ver);
                    var code = _findApp(_session, name, out var handle, app);
                    _lastCode = code;
                    // A version error on the first search moves on to the next, older shape.
                    if (code == ERROR_INCOMPATIBLE_STRUCT_VERSION)
                    {
                        // Past the first search, a version error ends the search at once.
                        if (_appShape >= 0) return null; // it was working, so a bigger one will not help
                        continue;
                    }
                    // Any status other than a version error means the driver accepted this shape,
                    // so it is remembered even when the executable simply was not found.
                    _appShape = i;
                    return code != 0 || handle == IntPtr.Zero ? null : Describe(handle);
                }
                finally { Marshal.FreeHGlobal(app); }
            }
            return null;
        }
        finally { Marshal.FreeHGlobal(name); }
    }

    // The application struct shapes the driver may expect, newest first: the size, and the
    // version word the driver checks, which is that size with the struct version in its high word.
    private static readonly (int, uint)[] AppShapes = { (20492, 20492 | 0x50000u), (20492, 20492 | 0x40000u), (AppSizeV4, AppSizeV4 | 0x40000u), (16392, 16392 | 0x30000u), (12296, 12296 | 0x20000u) };
    private int _appShape = -1;

    /// <summary>
    /// Looks a profile up by its exact name and returns null when the driver reports no match.
    /// </summary>
    public DrsProfile? FindByName(string profileName)
    {
        var name = Alloc(Str);
        try
        {
            WriteWide(name, 0, profileName);
            var code = _findProfile(_session, name, out var handle);
            _lastCode = code;
            if (code != 0 || handle == IntPtr.Zero) { return null; }
            return Describe(handle);
        }
        finally { Marshal.FreeHGlobal(name); }
    }

    /// <summary>
    /// The new profile exists only in the session until Save succeeds.
    /// </summary>
    public DrsProfile? CreateProfile(string profileName)
    {
        var info = Alloc(ProfileSize);
        try
        {
            Marshal.WriteInt32(info, 0, (int)ProfileVer);
            WriteWide(info, 4, profileName);
            var code = _createProfile(_session, info, out var handle);
            _lastCode = code;
            if (code != 0 || handle == IntPtr.Zero) { return null; }
            // The name passed in is reused rather than read back, and the flag is false.
            return new DrsProfile(handle, profileName, false);
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// Shares the remembered shape with FindByExe, so whichever of the two runs first settles it
    /// for both.
    /// </summary>
    public bool AddApplication(DrsProfile profile, string exeName)
    {
        // Try each application struct shape until the driver accepts one; a struct version
        // mismatch means the shape is wrong rather than the request.
        for (var i = _appShape < 0 ? 0 : _appShape; i < AppShapes.Length; i++)
        {
            var sz = AppShapes[i].Item1;
            var ver = AppShapes[i].Item2;
            var app = Alloc(sz);
            try
            {
                Marshal.WriteInt32(app, 0, (int)ver);
                WriteWide(app, 8, exeName);
                var code = _createApp(_session, profile.Handle, app);
                _lastCode = code;
                // Only while no shape is known does a version error try the next shape; once one
                // is known, a version error returns false.
                if (code == ERROR_INCOMPATIBLE_STRUCT_VERSION && _appShape < 0) { continue; }
                if (code == 0) _appShape = i;
                return code == 0;
            }
            finally { Marshal.FreeHGlobal(app); }
        }
        return false;
    }

    /// <summary>
    /// Returns null on any driver error, for example when the setting is not present for the
    /// profile.
    /// </summary>
    public DrsSetting? GetDword(DrsProfile profile, uint settingId)
    {
        var s = Alloc(SettingSize);
        try
        {
            Marshal.WriteInt32(s, 0, (int)SettingVer);
            var code = _get(_session, profile.Handle, settingId, s);
            _lastCode = code;
            if (code != 0) { return null; }
            // Reads the current value as an unsigned DWORD and reports true when the location is
            // 0, meaning the value is set on the profile itself.
            return new DrsSetting(
                (uint)Marshal.ReadInt32(s, CurrentValueOffset),
                Marshal.ReadInt32(s, SettingLocationOffset) == 0);
        }
        finally { Marshal.FreeHGlobal(s); }
    }

    /// <summary>
    /// Id, type and value are the only fields written; the rest stay zero from Alloc, so the
    /// location is 0, the profile.
    /// </summary>
    public bool SetDword(DrsProfile profile, uint settingId, uint value)
    {
        var s = Alloc(SettingSize);
        try
        {
            Marshal.WriteInt32(s, 0, (int)SettingVer);
            Marshal.WriteInt32(s, SettingIdOffset, (int)settingId);
            Marshal.WriteInt32(s, SettingTypeOffset, 0); // DWORD
            Marshal.WriteInt32(s, CurrentValueOffset, (int)value);
            var code = _set(_session, profile.Handle, s);
            return (_lastCode = code) == 0;
        }
        finally { Marshal.FreeHGlobal(s); }
    }

    // Put one setting of the profile back to the driver's default.
    public bool RestoreDefault(DrsProfile profile, uint settingId)
    {
        // Like the other edits, this reaches the driver's stored profiles only after Save.
        var code = _restore(_session, profile.Handle, settingId);
        return (_lastCode = code) == 0;
    }

    public bool DeleteProfile(DrsProfile profile)
    {
        // The handle should not be used after a successful delete.
        var code = _delete(_session, profile.Handle);
        return (_lastCode = code) == 0;
    }

    /// <summary>
    /// Writes every change made in the session; an access-denied status gets its own message asking
    /// to run as administrator.
    /// </summary>
    public bool Save(out string error)
    {
        var code = _save(_session);
        error = code == 0 ? "" : code == ERROR_ACCESS_DENIED
            ? "O Windows não deixou gravar: abra o SuperPack como administrador."
            : $"O driver da NVIDIA não gravou a mudança (código {code}).";
        return code == 0;
    }

    /// <summary>
    /// Lets callers report the driver status behind a null or false result.
    /// </summary>
    public int LastCode => _lastCode;

    /// <summary>
    /// Zeroes the session after destroying it, so a second Dispose does nothing, and swallows
    /// errors so that disposing never throws.
    /// </summary>
    public void Dispose()
    {
        if (_session != IntPtr.Zero)
        {
            try { _destroy?.Invoke(_session); } catch { /* best effort */ }
            _session = IntPtr.Zero;
        }
    }
}
