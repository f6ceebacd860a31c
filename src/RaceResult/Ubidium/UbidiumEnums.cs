/*
 * Declares the enumerations of the RaceResult.Ubidium namespace for device status, battery and
 * power, element health, keys, passive power, transponder type and update severity. Each member
 * carries an OriginalName attribute from Google.Protobuf.Reflection, which ties it to its protobuf
 * name. The numeric value of each member is what identifies it when encoded, so numbers must stay
 * as written even if members are renamed or reordered.
 */
using Google.Protobuf.Reflection;

namespace RaceResult.Ubidium;

/// <summary>
/// Zero is Unknown here, which is also the value an unset protobuf enum field reads as.
/// </summary>
public enum ActiveStatus
{
    [OriginalName("ACTIVE_STATUS_UNKNOWN")] Unknown = 0,
    [OriginalName("ACTIVE_STATUS_INITIALIZING")] Initializing = 1,
    [OriginalName("ACTIVE_STATUS_RUNNING")] Running = 2,
    [OriginalName("ACTIVE_STATUS_UPDATING")] Updating = 3,
    [OriginalName("ACTIVE_STATUS_FAILED")] Failed = 4,
}

public enum BatteryState
{
    [OriginalName("BATTERY_STATE_UNSPECIFIED")] Unspecified = 0,
    [OriginalName("BATTERY_STATE_DISCHARGING")] Discharging = 1,
    [OriginalName("BATTERY_STATE_CHARGING")] Charging = 2,
    [OriginalName("BATTERY_STATE_IDLE")] Idle = 3,
}

public enum ElementStatus
{
    [OriginalName("ELEMENT_STATUS_UNKNOWN")] Unknown = 0,
    [OriginalName("ELEMENT_STATUS_OK")] Ok = 1,
    [OriginalName("ELEMENT_STATUS_BAD")] Bad = 2,
    [OriginalName("ELEMENT_STATUS_MUTE")] Mute = 3,
    [OriginalName("ELEMENT_STATUS_UNAVAILABLE")] Unavailable = 4,
}

/// <summary>
/// Key numbers are neither sequential nor in declaration order; each number identifies its key, so
/// reordering lines is harmless but changing a number changes which key is meant.
/// </summary>
public enum Key
{
    [OriginalName("KEY_UNSPECIFIED")] Unspecified = 0,
    [OriginalName("KEY_OK")] Ok = 28,
    [OriginalName("KEY_BACK")] Back = 14,
    [OriginalName("KEY_UP")] Up = 103,
    [OriginalName("KEY_DOWN")] Down = 108,
    [OriginalName("KEY_LEFT")] Left = 105,
    [OriginalName("KEY_RIGHT")] Right = 106,
    [OriginalName("KEY_SCREEN_1")] Screen1 = 59,
    [OriginalName("KEY_SCREEN_2")] Screen2 = 60,
    [OriginalName("KEY_SCREEN_3")] Screen3 = 61,
    [OriginalName("KEY_SCREEN_4")] Screen4 = 62,
    [OriginalName("KEY_START")] Start = 88,
}

public enum PassivePower
{
    [OriginalName("PASSIVE_POWER_UNKNOWN")] Unknown = 0,
    [OriginalName("PASSIVE_POWER_MINIMUM")] Minimum = 1,
    [OriginalName("PASSIVE_POWER_LOW")] Low = 2,
    [OriginalName("PASSIVE_POWER_MEDIUM")] Medium = 3,
    [OriginalName("PASSIVE_POWER_AUTO")] Auto = 4,
    [OriginalName("PASSIVE_POWER_MAXIMUM")] Maximum = 5,
}

/// <summary>
/// Unspecified (0, nothing set) and None (1) are distinct values and should not be merged.
/// </summary>
public enum PowerSource
{
    [OriginalName("POWER_SOURCE_UNSPECIFIED")] Unspecified = 0,
    [OriginalName("POWER_SOURCE_NONE")] None = 1,
    [OriginalName("POWER_SOURCE_AC")] Ac = 2,
    [OriginalName("POWER_SOURCE_DC")] Dc = 3,
    [OriginalName("POWER_SOURCE_USBPD")] Usbpd = 4,
    [OriginalName("POWER_SOURCE_POE")] Poe = 5,
}

/// <summary>
/// As in the other enums, the zero member means the type was not given.
/// </summary>
public enum TransponderType
{
    [OriginalName("TRANSPONDER_TYPE_UNKNOWN")] Unknown = 0,
    [OriginalName("TRANSPONDER_TYPE_BIB")] Bib = 1,
    [OriginalName("TRANSPONDER_TYPE_TRIATHLON")] Triathlon = 2,
    [OriginalName("TRANSPONDER_TYPE_HUTAG")] Hutag = 3,
    [OriginalName("TRANSPONDER_TYPE_SHOE")] Shoe = 4,
}

public enum UpdateSeverity
{
    [OriginalName("UPDATE_SEVERITY_UNKNOWN")] Unknown = 0,
    [OriginalName("UPDATE_SEVERITY_NORMAL")] Normal = 1,
    [OriginalName("UPDATE_SEVERITY_CRITICAL")] Critical = 2,
}
