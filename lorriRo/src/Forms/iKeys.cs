namespace lorriRo.Forms
{
    /// <summary>
    /// Keys a remote control or key pad sends to the active form. The values are the virtual key
    /// codes, as Platform.SendKeys passes the value on as the key code.
    /// </summary>
    public enum iKeys
    {
        Enter = 0x0D,
        Escape = 0x1B,
        NumPad2 = 0x62,
        NumPad4 = 0x64,
        NumPad6 = 0x66,
        NumPad8 = 0x68,
    }
}
