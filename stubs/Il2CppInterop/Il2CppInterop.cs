// Stand-in for Il2CppInterop, the bridge between managed mods and an Il2Cpp game: arrays laid
// out as Il2Cpp arrays, and a runtime lookup that finds nothing, since there is no native engine
// here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        public static IntPtr il2cpp_resolve_icall(string name) => IntPtr.Zero;
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName) => IntPtr.Zero;
        public static uint il2cpp_field_get_offset(IntPtr field) => 0;
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = IntPtr.Zero;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        public abstract int Length { get; }
        public abstract T this[int index] { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Elements in unmanaged memory behind a header of four pointer-sized fields, as an Il2Cpp
    /// array is laid out: element 0 sits at Pointer + 4 * IntPtr.Size.
    /// </summary>
    public sealed unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        private readonly int _length;

        public Il2CppStructArray(long length)
        {
            _length = checked((int)length);
            long bytes = 4L * IntPtr.Size + (long)_length * sizeof(T);
            Pointer = Marshal.AllocHGlobal((IntPtr)bytes);
            new Span<byte>((void*)Pointer, (int)bytes).Clear();
            ((IntPtr*)Pointer)[3] = (IntPtr)_length;
        }

        public Il2CppStructArray(T[] items) : this(items.Length) => items.CopyTo(Elements);

        ~Il2CppStructArray() => Marshal.FreeHGlobal(Pointer);

        public IntPtr Pointer { get; }
        private Span<T> Elements => new((byte*)Pointer + 4 * IntPtr.Size, _length);
        public override int Length => _length;

        public override T this[int index]
        {
            get => Elements[index];
            set => Elements[index] = value;
        }

        public T[] ToArray() => Elements.ToArray();

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(long length) => _items = new T[length];
        public Il2CppReferenceArray(T[] items) => _items = (T[])items.Clone();

        public override int Length => _items.Length;

        public override T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }
}
