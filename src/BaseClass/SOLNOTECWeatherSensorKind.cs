namespace SOLNOTEC.BaseClass
{
    /// <summary>What a weather sensor measures</summary>
    public enum SOLNOTECWeatherSensorKind
    {
        temperature,
        humidity,
        rain,
        wind,
        light
    }
}
