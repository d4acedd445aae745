using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace QuestDayNight;

// Calls straight into the scene's native engine instead of through the managed wrappers,
// for the position, rotation and scale reads and writes and the active check.
//
// Getting the native pointer wrong means reading memory that belongs to something else.
// The calls are therefore checked against a throwaway object before they are used, and if
// that check fails the mod uses the managed calls instead.
internal static class Engine
{
    // ---- the calls themselves ----------------------------------------------

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GetVec(nint self, out Vector3 value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetVec(nint self, ref Vector3 value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GetRot(nint self, out Quaternion value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetRot(nint self, ref Quaternion value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetBoth(nint self, ref Vector3 position, ref Quaternion rotation);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool GetFlag(nint self);

    private static GetVec _position, _lossyScale;
    private static GetRot _rotation;
    private static SetVec _setPosition, _setLocalScale;
    private static SetRot _setLocalRotation;
    private static SetBoth _setLocal, _setWorld;
    private static GetFlag _active;

    // Offset of the object's cached native pointer (m_CachedPtr), read from the runtime
    // rather than assumed.
    private static int _cachedPtrOffset;

    // Set up once; later calls return at once.
    private static bool _tried;

    // Whether the direct calls are in use. Off, everything uses the managed calls.
    internal static bool Fast;

    /// <summary>
    /// Until this runs, Fast is false and every accessor takes the managed path.
    /// </summary>
    internal static void Start()
    {
        // Set before the try, so a throw does not bring a retry: Start runs its setup once, even
        // when it fails.
        if (_tried) return;
        _tried = true;
        try
        {
            _position = Find<GetVec>("UnityEngine.Transform::get_position_Injected");
            _rotation = Find<GetRot>("UnityEngine.Transform::get_rotation_Injected");
            _lossyScale = Find<GetVec>("UnityEngine.Transform::get_lossyScale_Injected");
            _setPosition = Find<SetVec>("UnityEngine.Transform::set_position_Injected");
            _setLocalScale = Find<SetVec>("UnityEngine.Transform::set_localScale_Injected");
            _setLocalRotation = Find<SetRot>("UnityEngine.Transform::set_localRotation_Injected");
            _setLocal = Find<SetBoth>("UnityEngine.Transform::SetLocalPositionAndRotation_Injected");
            _setWorld = Find<SetBoth>("UnityEngine.Transform::SetPositionAndRotation_Injected");
            _active = Find<GetFlag>("UnityEngine.GameObject::get_activeInHierarchy");

            // Where an object's native pointer lives, counted in from the front of the
            // object: see the note on _cachedPtrOffset where it is declared.
            var cached = Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(
                Il2CppInterop.Runtime.Il2CppClassPointerStore<UnityEngine.Object>.NativeClassPtr, "m_CachedPtr");
            _cachedPtrOffset = cached != IntPtr.Zero ? (int)Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_offset(cached) : 0;

            // _cachedPtrOffset stays 0 when the field is not found, and anything under 8 fails here,
            // so a missing field turns the direct calls off. Any call the engine lacks does the same.
            bool ok = _position != null && _rotation != null && _lossyScale != null &&
                      _setPosition != null && _setLocalScale != null && _setLocalRotation != null &&
                      _setLocal != null && _setWorld != null && _active != null && _cachedPtrOffset >= 8;
            if (ok)
            {
                // Against a transform no one else can see or touch: the pointer has to be
                // live while the object exists, and has to go dead when the object does.
                var probe = new GameObject("QuestDayNight_Probe");
                var t = probe.transform;
                nint p = t.Pointer;
                bool alive = Alive(p);
                _position(p, out Vector3 v);
                GameObject.DestroyImmediate(probe);
                // The engine has to clear the cached pointer on destroy. If it stays nonzero,
                // Alive cannot tell a destroyed object from a live one, so the direct calls stay
                // off.
                bool gone = Alive(p);
                // Keeps the wrapper reachable until after the second Alive read, so the memory at
                // p still belongs to this object and is not collected and reused while it is being
                // checked.
                GC.KeepAlive(t);
                // A new object sits at the origin, so a call with the wrong signature that writes
                // a non-finite x also turns the direct calls off.
                ok = alive && !gone && float.IsFinite(v.x);
            }
            Fast = ok;
        }
        catch (Exception e)
        {
            Fast = false;
            Main.Log.Msg($"Fast engine calls unavailable: {e.Message}");
        }
        Main.Log.Msg(Fast ? "Fast engine calls on" : "Fast engine calls off: the usual, slower way");
    }

    private static T? Find<T>(string name) where T : Delegate
    {
        nint ptr = Il2CppInterop.Runtime.IL2CPP.il2cpp_resolve_icall(name);
        // Null here when the engine has no such call, and any null fails the check in Start.
        return ptr == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    internal static nint Ptr(UnityEngine.Object? o) => o != null ? o.Pointer : 0;

    private static unsafe bool Alive(nint p)
    {
        // Reads the cached native pointer inside the wrapper's memory at offset _cachedPtrOffset.
        // Nonzero means the engine object still exists, and a zero p counts as dead.
        nint v = p == IntPtr.Zero ? IntPtr.Zero : *(nint*)((byte*)p + _cachedPtrOffset);
        return p != IntPtr.Zero && v != IntPtr.Zero;
    }

    // ---- per-frame accessors: native when safe, managed otherwise -------------

    internal static bool Get(Transform t, nint p, out System.Numerics.Vector3 position, out Quaternion rotation)
    {
        Vector3 v3;
        if (Fast)
        {
            // With Fast on, only p is used, so callers must pass the pointer of t itself. A dead
            // object gives defaults and false.
            if (!Alive(p)) { position = default; rotation = default; return false; }
            _position(p, out v3);
            _rotation(p, out rotation);
            position = new System.Numerics.Vector3(v3.x, v3.y, v3.z);
            return true;
        }
        if (t == null) { position = default; rotation = default; return false; }
        v3 = t.position;
        rotation = t.rotation;
        position = new System.Numerics.Vector3(v3.x, v3.y, v3.z);
        return true;
    }

    internal static System.Numerics.Vector3 Scale(Transform t, nint p)
    {
        if (Fast)
        {
            // A dead or null object gives a scale of one, so multiplying by it changes nothing.
            if (!Alive(p)) return System.Numerics.Vector3.One;
            _lossyScale(p, out var s);
            return new System.Numerics.Vector3(s.x, s.y, s.z);
        }
        if (t == null) return System.Numerics.Vector3.One;
        var m = t.lossyScale;
        return new System.Numerics.Vector3(m.x, m.y, m.z);
    }

    internal static void SetLocal(Transform t, nint p, System.Numerics.Vector3 position, Quaternion rotation)
    {
        var v = U(position);
        // With Fast on, a write to a dead object is dropped. It never falls through to the managed
        // call.
        if (Fast) { if (Alive(p)) _setLocal(p, ref v, ref rotation); return; }
        if (t != null) t.SetLocalPositionAndRotation(v, rotation);
    }

    internal static void SetWorld(Transform t, nint p, System.Numerics.Vector3 position, Quaternion rotation)
    {
        var v = U(position);
        if (Fast) { if (Alive(p)) _setWorld(p, ref v, ref rotation); return; }
        if (t != null) t.SetPositionAndRotation(v, rotation);
    }

    internal static void SetPosition(Transform t, nint p, System.Numerics.Vector3 position)
    {
        var v = U(position);
        if (Fast) { if (Alive(p)) _setPosition(p, ref v); return; }
        if (t != null) t.position = v;
    }

    internal static void SetLocalScale(Transform t, nint p, System.Numerics.Vector3 scale)
    {
        var v = U(scale);
        if (Fast) { if (Alive(p)) _setLocalScale(p, ref v); return; }
        if (t != null) t.localScale = v;
    }

    internal static void SetLocalRotation(Transform t, nint p, Quaternion rotation)
    {
        if (Fast) { if (Alive(p)) _setLocalRotation(p, ref rotation); return; }
        if (t != null) t.localRotation = rotation;
    }

    internal static bool Active(GameObject g, nint p) =>
        Fast ? Alive(p) && _active(p) : g != null && g.activeInHierarchy;

    internal static Vector3 U(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    internal static System.Numerics.Vector3 N(Vector3 u) => new(u.x, u.y, u.z);

    // Writes a point struct straight into native memory. Use it where the destination is a
    // pointer already, and U() for every managed call.
    internal static unsafe void Put(Vector3* to, float x, float y, float z)
    {
        to->x = x;
        to->y = y;
        to->z = z;
    }

    // Element 0 of an Il2Cpp array: past its header of four pointer-sized fields. Writes through
    // this land in the array the mesh or texture is then given.
    internal static unsafe T* First<T>(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<T> array) where T : unmanaged =>
        (T*)(array.Pointer + 4 * IntPtr.Size).ToPointer();

    // Builds the look rotation in float from the forward and up directions, straight into a
    // UnityEngine.Quaternion.
    internal static Quaternion Look(System.Numerics.Vector3 forward, System.Numerics.Vector3 up)
    {
        var fwd = System.Numerics.Vector3.Normalize(forward);
        var right = System.Numerics.Vector3.Cross(up, fwd);
        // When up is parallel to forward the cross product is near zero, so a world axis is used
        // instead. Forward (0,1,0) with up (0,1,0) has |Y| = 1, so UnitX is used and right =
        // (0,0,1).
        if (right.LengthSquared() < 1e-10f)
            right = System.Numerics.Vector3.Cross(MathF.Abs(fwd.Y) < 0.9f ? System.Numerics.Vector3.UnitY : System.Numerics.Vector3.UnitX, fwd);
        right = System.Numerics.Vector3.Normalize(right);
        // Up is rebuilt as forward × right, so the three axes are at right angles even when the
        // given up is not.
        return FromAxes(right, System.Numerics.Vector3.Cross(fwd, right), fwd);
    }

    // Rotation matrix to quaternion.
    private static Quaternion FromAxes(System.Numerics.Vector3 x, System.Numerics.Vector3 y, System.Numerics.Vector3 z)
    {
        float m00 = x.X, m10 = y.X, m20 = z.X;
        float m01 = x.Y, m11 = y.Y, m21 = z.Y;
        float m02 = x.Z, m12 = y.Z, m22 = z.Z;
        float trace = m00 + m11 + m22;
        var q = new Quaternion();
        // Each branch divides by s built from the largest of the trace and the diagonal terms,
        // which keeps s away from zero. Identity: trace 3, s = 4, w = 1, x = y = z = 0.
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            q.w = 0.25f * s; q.x = (m12 - m21) / s; q.y = (m20 - m02) / s; q.z = (m01 - m10) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            q.w = (m12 - m21) / s; q.x = 0.25f * s; q.y = (m10 + m01) / s; q.z = (m02 + m20) / s;
        }
        else if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            q.w = (m20 - m02) / s; q.x = (m10 + m01) / s; q.y = 0.25f * s; q.z = (m12 + m21) / s;
        }
        else
        {
            float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            q.w = (m01 - m10) / s; q.x = (m02 + m20) / s; q.y = (m12 + m21) / s; q.z = 0.25f * s;
        }
        return q;
    }

    /// <summary>
    /// The conjugate equals the inverse only for unit-length quaternions.
    /// </summary>
    internal static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    // Color is a struct of floats, so building one is a field copy.
    internal static Color Rgba(float r, float g, float b, float a) => new() { r = r, g = g, b = b, a = a };

    // Packed 0xAABBGGRR.
    internal static int White(int alpha) => 0x00FFFFFF | (Math.Clamp(alpha, 0, 255) << 24);
    internal static int Grey(int level)
    {
        int b = Math.Clamp(level, 0, 255);
        // The cast is unchecked because 0xFF000000 is above int.MaxValue. Grey(100) = 0xFF646464.
        return unchecked((int)0xFF000000) | b | (b << 8) | (b << 16);
    }
    internal static int Lit(int level, int alpha)
    {
        int b = Math.Clamp(level, 0, 255);
        // Lit(100, 200) = 0xC8646464.
        return (Math.Clamp(alpha, 0, 255) << 24) | b | (b << 8) | (b << 16);
    }

    // ---- shared arithmetic -------------------------------------------------

    internal static float Smooth(float from, float to, float t)
    {
        // From 0 to 10: t = 5 gives 0.5, t = 2.5 gives 0.25 then 0.15625, and anything past 10
        // gives 1.
        t = Math.Clamp((t - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Never overshoots: from 0.9 toward 1 with step 0.25 gives 1.
    /// </summary>
    internal static float Toward(float from, float to, float step) =>
        from < to ? Math.Min(from + step, to) : Math.Max(from - step, to);

    // Trigger colliders are ignored.
    internal static bool Ray(System.Numerics.Vector3 from, System.Numerics.Vector3 dir,
        float reach, int mask) =>
        Physics.Raycast(U(from), U(dir), reach, mask, QueryTriggerInteraction.Ignore);

    internal static bool Ray(System.Numerics.Vector3 from, System.Numerics.Vector3 dir,
        float reach, int mask, out RaycastHit hit) =>
        Physics.Raycast(U(from), U(dir), out hit, reach, mask, QueryTriggerInteraction.Ignore);
}
