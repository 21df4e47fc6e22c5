namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The kinds of reading a SOLNOTECWeatherSensor holds.
    /// </summary>
    public enum SOLNOTECWeatherSensorKind
    {
        temperature,
        humidity,
        value,
        wet
    }
}
