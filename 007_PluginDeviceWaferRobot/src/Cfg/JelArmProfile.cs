namespace Plugin.Device.WaferRobot.Cfg;

/// <summary>
/// Bir JEL robot kolunun (UT=Upper veya LT=Lower) ASCII komut sozlugu ve eksen eslemeleri.
/// Varsayilanlar UPPER kol (Vac=DS11, VacOff=DS10, merkez=M1, slot=M4). LOWER kol icin
/// <see cref="CreateLowerDefault"/> kullan: Vac=DS21, VacOff=DS20, merkez=M3, multi=Y.
/// </summary>
public sealed class JelArmProfile
{
    /// <summary>HOME / SCAN_ARM center-rotation axis (Upper=M1, Lower=M3)</summary>
    public string CenterAxis { get; set; } = "M1";

    /// <summary>SLOT_SELECT_SCAN lift/slot axis (varsayilan M4)</summary>
    public string LiftAxis { get; set; } = "M4";

    /// <summary>MULTI axis (Upper=X, Lower=Y)</summary>
    public string MultiAxis { get; set; } = "X";

    /// <summary>MULTI lift axis</summary>
    public string MultiLiftAxis { get; set; } = "Z";

    /// <summary>
    /// Upper-arm vacuum codes; CreateLowerDefault replaces all three with DS21, DS20 and CS2, so a
    /// lower profile built with new keeps upper values.
    /// </summary>
    public string VacOn { get; set; } = "DS11";
    public string VacOff { get; set; } = "DS10";
    public string VacSensor { get; set; } = "CS1";

    /// <summary>CMD 2 "TRAILING" token: Upper=11, Lower=13.</summary>
    public string TrailingToken { get; set; } = "11";

    /// <summary>
    /// Kol bos kontrolu sablonu (Upper varsayilan). Lower profili <see cref="CreateLowerDefault"/>
    /// ile kendi sablonunu verir.
    /// </summary>
    public string EmptyCheckTemplate { get; set; } =
        "//{on}//T10//?A1{cs}/!A A,01//JZ*A1//{off}//!M VAC//!E//*A1//{off}";

    /// <summary>
    /// Kolda wafer var kontrolu sablonu (Upper varsayilan; Lower: bknz. <see cref="CreateLowerDefault"/>).
    /// </summary>
    public string HasWaferCheckTemplate { get; set; } =
        "//T50//?A1{cs}/!A A,01//JNZ*A1//!M VAC/Q G//!E//*A1";

    /// <summary>Alt kol: merkez M3, multi Y, vac DS21 (on) / DS20 (off), CS2 sensor.</summary>
    public static JelArmProfile CreateLowerDefault() => new()
    {
        CenterAxis = "M3",
        MultiAxis = "Y",
        VacOn = "DS21",
        VacOff = "DS20",
        VacSensor = "CS2",
        TrailingToken = "13",
        EmptyCheckTemplate =
            "//{on}//T50//?A1{cs}/!A A,01//JZ*A1//{off}//T30//SP0//13//!M VAC//!E//*A1//{off}",
        HasWaferCheckTemplate =
            "//T50//?A1{cs}/!A A,01//JNZ*A1//!M VAC//!E//*A1//SP0",
    };

    /// <summary>Upper varsayilani (parametresiz new JelArmProfile() ile ayni).</summary>
    public static JelArmProfile CreateUpperDefault() => new();
}
