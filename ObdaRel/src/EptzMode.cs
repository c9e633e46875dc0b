namespace ObdaRel
{
    /// <summary>
    /// EPTZ framing modes of the camera.
    /// </summary>
    public enum EptzMode
    {
        Off = 0,

        /// <summary>EPTZ Autoframe mode.</summary>
        Autoframe = 1,

        /// <summary>EPTZ tiling mode.</summary>
        Tiling = 8,
    }
}
