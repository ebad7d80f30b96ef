/*
 * Turns a PM table byte snapshot into a RyzenPmTableDecoded result. Decode reinterprets the bytes
 * as floats through RyzenAdjSmuAccess.DecodePmTableAsFloats and normalizes the version text to
 * eight upper-case hex digits. It then picks a layout by that version: two versions map to named
 * layouts flagged as known, and any other version gives an unknown-layout result that records the
 * version and size. Values are exposed through a dictionary whose keys ignore case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Init-only result; name lookups through Values and TryGetValue ignore case, so "Tctl" and "TCTL"
/// find the same entry.
/// </summary>
public sealed class RyzenPmTableDecoded
{
    public string Version { get; init; } = string.Empty;

    public int SizeBytes { get; init; }

    public int FloatCount { get; init; }

    public bool IsKnownLayout { get; init; }

    public string LayoutName { get; init; } = string.Empty;

    public Dictionary<string, float> Values { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    public bool TryGetValue(string name, out float value)
        => Values.TryGetValue(name, out value);
}

public static class RyzenPmTableDecoder
{
    /// <summary>
    /// Throws on a null table. Matching uses the normalized version alone; for example, "0x5d0009"
    /// becomes "005D0009" and selects the first named layout, while any other version falls through
    /// to CreateUnknown.
    /// </summary>
    public static RyzenPmTableDecoded Decode(RyzenAdjPmTableInfo table)
    {
        if (table == null)
            throw new ArgumentNullException(nameof(table));

        var values =
            RyzenAdjSmuAccess.DecodePmTableAsFloats(table);

        var normalizedVersion =
            NormalizeVersion(table.Version);

        var key =
            new PmTableKey(
                normalizedVersion,
                table.Size);

        return key switch
        {
            { Version: "005D0009" } =>
                DecodeStrixPoint5D0009(table, values),

            { Version: "005D000B" } =>
                DecodeStrixPoint5D000B(table, values),

            _ =>
                CreateUnknown(table, values, normalizedVersion)
        };
    }

    private static RyzenPmTableDecoded DecodeStrixPoint5D0009(
        RyzenAdjPmTableInfo table,
        float[] values)
    {
        var decoded =
            new Dictionary<string, float>(
                StringComparer.OrdinalIgnoreCase);

        return new RyzenPmTableDecoded
        {
            Version = NormalizeVersion(table.Version),
            SizeBytes = table.Size,
            FloatCount = values.Length,
            IsKnownLayout = true,
            LayoutName =
                "Strix Point PM Table 0x005D0009",
            Values = decoded
        };
    }

    private static RyzenPmTableDecoded DecodeStrixPoint5D000B(
        RyzenAdjPmTableInfo table,
        float[] values)
    {
        var decoded =
            new Dictionary<string, float>(
                StringComparer.OrdinalIgnoreCase);

        return new RyzenPmTableDecoded
        {
            Version = NormalizeVersion(table.Version),
            SizeBytes = table.Size,
            FloatCount = values.Length,
            IsKnownLayout = true,
            LayoutName =
                "Strix Point PM Table 0x005D000B",
            Values = decoded
        };
    }

    /// <summary>
    /// Leaves Values at its default empty case-insensitive dictionary; LayoutName reads, for
    /// example, "Unknown PM Table 00000001 / 2048 bytes".
    /// </summary>
    private static RyzenPmTableDecoded CreateUnknown(
        RyzenAdjPmTableInfo table,
        float[] values,
        string version)
    {
        return new RyzenPmTableDecoded
        {
            Version = version,
            SizeBytes = table.Size,
            FloatCount = values.Length,
            IsKnownLayout = false,
            LayoutName =
                $"Unknown PM Table {version} / {table.Size} bytes"
        };
    }

    private static bool TryGetFloat(
        float[] table,
        int index,
        out float value)
    {
        value = 0;

        if (index < 0 || index >= table.Length)
            return false;

        var raw = table[index];

        if (float.IsNaN(raw) ||
            float.IsInfinity(raw))
        {
            return false;
        }

        value = raw;
        return true;
    }

    private static void AddValue(
        Dictionary<string, float> destination,
        string name,
        float[] table,
        int index,
        Func<float, bool> validator)
    {
        if (!TryGetFloat(
                table,
                index,
                out var value))
        {
            return;
        }

        if (!validator(value))
            return;

        destination[name] = value;
    }

    private static bool IsReasonableTemperature(float value)
    {
        return value >= -50 && value <= 150;
    }

    private static bool IsReasonablePower(float value)
    {
        return value >= 0 && value <= 2000;
    }

    private static bool IsReasonableCurrent(float value)
    {
        return value >= 0 && value <= 2000;
    }

    private static bool IsReasonableVoltage(float value)
    {
        return value >= 0 && value <= 3;
    }

    private static bool IsReasonableClock(float value)
    {
        return value >= 0 && value <= 10000;
    }

    /// <summary>
    /// Returns empty for null or whitespace. Otherwise it trims the text, removes every "0x"
    /// regardless of case, parses the rest as hex and reformats it as eight digits, so " 0x5d0009 "
    /// becomes "005D0009"; text that is not valid hex is returned upper-cased unchanged.
    /// </summary>
    private static string NormalizeVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return string.Empty;

        var value =
            version.Trim()
                   .Replace(
                       "0x",
                       string.Empty,
                       StringComparison.OrdinalIgnoreCase);

        if (uint.TryParse(
                value,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var number))
        {
            return number.ToString(
                "X8",
                CultureInfo.InvariantCulture);
        }

        return value.ToUpperInvariant();
    }

    private readonly record struct PmTableKey(
        string Version,
        int SizeBytes);
}
