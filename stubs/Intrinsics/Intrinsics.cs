// Stand-in for System.Runtime.Intrinsics (Vector128/256/512 and X86.Fma/Avx512F), which .NET Framework 4.8 does not have:
// only the members TechStress.cs calls. There is no hardware acceleration here, so IsHardwareAccelerated and IsSupported
// are false (TechCpuKernels then picks its scalar kernel); the operations still compute lane by lane.
namespace System.Runtime.Intrinsics
{
    internal static class Lanes
    {
        public static float[] Map(float[] a, float[] b, Func<float, float, float> f)
        {
            var r = new float[a.Length];
            for (int i = 0; i < r.Length; i++) r[i] = f(a[i], b[i]);
            return r;
        }
        public static float[] Fill(int n, float v) { var r = new float[n]; for (int i = 0; i < n; i++) r[i] = v; return r; }
        public static float[] Fma(float[] a, float[] b, float[] c) { var r = new float[a.Length]; for (int i = 0; i < r.Length; i++) r[i] = a[i] * b[i] + c[i]; return r; }
    }

    public readonly struct Vector128<T> where T : struct
    {
        internal readonly float[] E;
        internal Vector128(float[] e) => E = e;
        public static Vector128<T> operator +(Vector128<T> a, Vector128<T> b) => new(Lanes.Map(a.E, b.E, (x, y) => x + y));
        public static Vector128<T> operator *(Vector128<T> a, Vector128<T> b) => new(Lanes.Map(a.E, b.E, (x, y) => x * y));
    }

    public readonly struct Vector256<T> where T : struct
    {
        internal readonly float[] E;
        internal Vector256(float[] e) => E = e;
        public static Vector256<T> operator +(Vector256<T> a, Vector256<T> b) => new(Lanes.Map(a.E, b.E, (x, y) => x + y));
        public static Vector256<T> operator *(Vector256<T> a, Vector256<T> b) => new(Lanes.Map(a.E, b.E, (x, y) => x * y));
    }

    public readonly struct Vector512<T> where T : struct
    {
        internal readonly float[] E;
        internal Vector512(float[] e) => E = e;
        public static Vector512<T> operator +(Vector512<T> a, Vector512<T> b) => new(Lanes.Map(a.E, b.E, (x, y) => x + y));
    }

    public static class Vector128
    {
        public static bool IsHardwareAccelerated => false;
        public static Vector128<float> Create(float v) => new(Lanes.Fill(4, v));
        public static Vector128<float> Create(float a, float b, float c, float d) => new(new[] { a, b, c, d });
        public static float Sum(Vector128<float> v) => v.E.Sum();
    }

    public static class Vector256
    {
        public static bool IsHardwareAccelerated => false;
        public static Vector256<float> Create(float v) => new(Lanes.Fill(8, v));
        public static Vector256<float> Create(float a, float b, float c, float d, float e, float f, float g, float h) => new(new[] { a, b, c, d, e, f, g, h });
        public static float Sum(Vector256<float> v) => v.E.Sum();
    }

    public static class Vector512
    {
        public static bool IsHardwareAccelerated => false;
        public static Vector512<float> Create(float v) => new(Lanes.Fill(16, v));
        public static Vector512<float> Create(Vector256<float> lower, Vector256<float> upper) => new(lower.E.Concat(upper.E).ToArray());
        public static float Sum(Vector512<float> v) => v.E.Sum();
    }
}

namespace System.Runtime.Intrinsics.X86
{
    public static class Fma
    {
        public static bool IsSupported => false;
        public static Vector256<float> MultiplyAdd(Vector256<float> a, Vector256<float> b, Vector256<float> c) => new(Lanes.Fma(a.E, b.E, c.E));
    }

    public static class Avx512F
    {
        public static bool IsSupported => false;
        public static Vector512<float> FusedMultiplyAdd(Vector512<float> a, Vector512<float> b, Vector512<float> c) => new(Lanes.Fma(a.E, b.E, c.E));
    }
}
