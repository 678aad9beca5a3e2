/*
 * Supplies the altitude tape's value, label and target-altitude bug to the shared tape drawing in
 * BaseTapeInstr. InitializeControl sets the tape options before it runs the base setup. Each
 * OnRender picks an altitude source, updates the bug fields and passes the altitude in feet to
 * _Render.
 */
using lorriRo.MapControls;
using SkiaSharp;

namespace lorriRo.MapControls
{
    public class AltitudeTape : BaseTapeInstr
    {
        private const int SkinnyWidth = 75;
        private bool _isIndicatedAltitude;
        protected override string ImageNamePrefix => "GrndSpd";
        /// <summary>
        /// Nine tape heights, each 75 pixels wide; BarSizes exposes this one static array to the
        /// base class.
        /// </summary>
        private static System.Drawing.Size[] s_BarSizes = new System.Drawing.Size[]
        {
            new System.Drawing.Size(SkinnyWidth,84),
            new System.Drawing.Size(SkinnyWidth,104),
            new System.Drawing.Size(SkinnyWidth,134),
            new System.Drawing.Size(SkinnyWidth,144),
            new System.Drawing.Size(SkinnyWidth,184),
            new System.Drawing.Size(SkinnyWidth,224),
            new System.Drawing.Size(SkinnyWidth,264),
            new System.Drawing.Size(SkinnyWidth,304),
            new System.Drawing.Size(SkinnyWidth,344),
        };
        public override System.Drawing.Size[] BarSizes => s_BarSizes;
        public override void InitializeControl()
        {
            // These options are assigned before base.InitializeControl runs, so the base setup
            // runs after they are in place.
            _usesBug = true;
            _isRightSide = true;
            _minDigits = 5;
            _roundInterval = 1;
            _smallFontDigits = 3;
            _chunkSize = 50;
            base.InitializeControl();
        }

        protected override bool OnRender()
        {
            // The bug is shown only when a target altitude exists; when there is none, _bugValue
            // keeps its last value but is hidden.
            var tgtAlt = TargetAltitudeInstrument.GetTargetAltitude();
            _isBugShown = tgtAlt.HasValue;
            if (_isBugShown)
            {
                _bugValue = tgtAlt.Value.Feet;
            }
            // Indicated altitude from the ownship report is used when valid. Otherwise GPS
            // altitude is used, then the persisted last altitude. The flag also drives LabelText.
            var indAlt = Adsb.Messages.OwnshipReport.Current.IndicatedAltitude;
            _isIndicatedAltitude = indAlt.IsValid;
            Altitude? alt = _isIndicatedAltitude ? indAlt : (CurrentState.Gps.Altitude ?? CurrentState.PersistentState.CurrentAltitude);

            var feet = alt.Value.Feet;
            return _Render(feet, alt.HasValue);
        }

        public override string InstrumentName
        {
            get
            {
                return "AltitudeTape";
            }
        }

        public override string LabelText
        {
            get
            {
                // Reads the flag set by the last OnRender, so the label names the source actually
                // drawn.
                if (!_isIndicatedAltitude)
                {
                    return "ALT GPS";
                }
                return "IND ALT";
            }
        }
    }
}
