using System;

namespace lorriRo.Forms
{
    /// <summary>
    /// The full-screen emergency attitude display. The gauge draws into FinalImage and calls
    /// InvalidatePicture to have the form show the new frame.
    /// </summary>
    internal interface IEmergencyArtificialHorizonForm : IForm, IDisposable
    {
        Bitmap FinalImage { get; }
        void InvalidatePicture();
    }
}
