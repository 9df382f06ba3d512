// Stand-in for the host game's core value types (Mafi.Core assembly). Not the game's code:
// written from the calls the mod in src/ makes, for building and testing it without the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Mafi
{
    public static class Log
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Info(string message) => Console.Out.WriteLine("[Info] " + message);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Warning(string message) => Console.Out.WriteLine("[Warning] " + message);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Error(string message) => Console.Out.WriteLine("[Error] " + message);
    }

    /// <summary>An optional value; <see cref="ValueOrNull"/> gives default when empty.</summary>
    public readonly struct Option<T>
    {
        private readonly T m_value;
        public bool HasValue { get; }
        public T Value => HasValue ? m_value : throw new InvalidOperationException("Option has no value.");
        public T ValueOrNull => HasValue ? m_value : default;
        private Option(T value) { m_value = value; HasValue = value != null; }
        public static Option<T> None => default;
        public static Option<T> Create(T value) => new Option<T>(value);
        public override string ToString() => HasValue ? $"Some({m_value})" : "None";
    }

    /// <summary>A percentage kept in hundredths of a percent (100% = 10000).</summary>
    public readonly struct Percent
    {
        public readonly int RawValue;
        private Percent(int raw) { RawValue = raw; }
        public static readonly Percent Zero = default;
        public static Percent FromPercentVal(int percent) => new Percent(percent * 100);
        public static Percent FromFloat(float ratio) => new Percent((int)Math.Round(ratio * 10000));
        public float ToFloat() => RawValue / 10000f;
        public int ToIntPercentRounded() => (int)Math.Round(RawValue / 100.0, MidpointRounding.AwayFromZero);
        public int Apply(int value) => (int)Math.Round((long)value * RawValue / 10000.0, MidpointRounding.AwayFromZero);
        public override bool Equals(object obj) => obj is Percent p && p.RawValue == RawValue;
        public override int GetHashCode() => RawValue;
        public static bool operator ==(Percent a, Percent b) => a.RawValue == b.RawValue;
        public static bool operator !=(Percent a, Percent b) => a.RawValue != b.RawValue;
        public override string ToString() => (RawValue / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    public static class PercentExtensions
    {
        public static Percent Percent(this int percent) => Mafi.Percent.FromPercentVal(percent);
    }

    /// <summary>Fixed-point number with 16 fractional bits.</summary>
    public readonly struct Fix32
    {
        private const long ONE = 1 << 16;
        public readonly int RawValue;
        private Fix32(long raw) { RawValue = checked((int)raw); }
        public static readonly Fix32 Zero = default;
        public static Fix32 FromInt(int value) => new Fix32(value * ONE);
        public static Fix32 FromFloat(float value) => new Fix32((long)Math.Round(value * (double)ONE));
        public double ToDouble() => RawValue / (double)ONE;
        public bool IsPositive => RawValue > 0;
        public static Fix32 Min(Fix32 a, Fix32 b) => a.RawValue <= b.RawValue ? a : b;
        public static Fix32 operator *(Fix32 a, int b) => new Fix32((long)a.RawValue * b);
        public static bool operator <(Fix32 a, Fix32 b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix32 a, Fix32 b) => a.RawValue > b.RawValue;
        public static bool operator <=(Fix32 a, Fix32 b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Fix32 a, Fix32 b) => a.RawValue >= b.RawValue;
        public override string ToString() => ToDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Electric power in kW.</summary>
    public readonly record struct Electricity(int Value)
    {
        public static readonly Electricity Zero = default;
        public bool IsZero => Value == 0;
        public override string ToString() => Value + " kW";
    }

    /// <summary>Computing power in TFlops.</summary>
    public readonly record struct Computing(int Value)
    {
        public override string ToString() => Value + " TF";
    }

    /// <summary>A whole number of products.</summary>
    public readonly record struct Quantity(int Value)
    {
        public static readonly Quantity Zero = default;
        public Quantity ScaledBy(Percent percent) => new Quantity(percent.Apply(Value));
        public static Quantity operator +(Quantity a, Quantity b) => new Quantity(a.Value + b.Value);
        public static Quantity operator -(Quantity a, Quantity b) => new Quantity(a.Value - b.Value);
        public static Quantity Min(Quantity a, Quantity b) => a.Value <= b.Value ? a : b;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A fractional quantity (e.g. per month or per tick).</summary>
    public readonly record struct PartialQuantity(Fix32 Value)
    {
        public bool IsPositive => Value.IsPositive;
        public static PartialQuantity operator *(PartialQuantity a, int b) => new PartialQuantity(a.Value * b);
        public override string ToString() => Value.ToString();
    }

    public readonly struct ColorRgba
    {
        public readonly byte R, G, B, A;
        public ColorRgba(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public override bool Equals(object obj) => obj is ColorRgba c && this == c;
        public override int GetHashCode() => (R << 24) | (G << 16) | (B << 8) | A;
        public static bool operator ==(ColorRgba a, ColorRgba b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(ColorRgba a, ColorRgba b) => !(a == b);
        public override string ToString() => $"RGBA({R}, {G}, {B}, {A})";
    }

    /// <summary>A tile position (X, Y on the ground, Z the height).</summary>
    public readonly record struct Tile3i(int X, int Y, int Z);

    public readonly record struct Tile3f(float X, float Y, float Z);

    /// <summary>A length in tiles.</summary>
    public readonly record struct RelTile1f(float Value);

    public readonly record struct Tile2f(RelTile1f X, RelTile1f Y);

    public readonly record struct VersionSlim(int Major, int Minor, int Patch);
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue> { }
}
