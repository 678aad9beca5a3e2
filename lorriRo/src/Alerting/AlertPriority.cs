namespace lorriRo.Alerting
{
    /// <summary>
    /// Enumerates static priority levels for alerts.
    /// </summary>
    public struct AlertPriority
    {
        /// <summary>
        /// Used as the multiplier in Level, so each severity owns a band of 1000 levels and no
        /// sub-level can reach the next severity.
        /// </summary>
        public const int MaxSubLevelCount = MaxSubLevelValue + 1;
        public const int MaxSubLevelValue = 999;

        public static readonly AlertPriority Ignore = new AlertPriority(AlertSeverity.Ignore);
        public static readonly AlertPriority Inform = new AlertPriority(AlertSeverity.Inform);
        public static readonly AlertPriority Warning = new AlertPriority(AlertSeverity.Warning);
        public static readonly AlertPriority Critical = new AlertPriority(AlertSeverity.Critical);
        /// <summary>
        /// Same severity as Critical, so Deadly and Critical compare as equal.
        /// </summary>
        public static readonly AlertPriority Deadly = new AlertPriority(AlertSeverity.Critical);

        public AlertSeverity Severity;
        public ushort _subLevel;

        /// <summary>
        /// Severity * 1000 + sub-level(0 to 999)
        /// </summary>
        public int Level
        {
            // Example: Warning with sub-level 25 gives (int)Warning * 1000 + 25, always above any
            // Inform level.
            get { return ((int)Severity) * MaxSubLevelCount + _subLevel; }
        }

        /// <summary>
        /// New Sub-level value must be in the range [ 0 to MaxSubLevelValue ]
        /// </summary>
        public int SubLevel
        {
            get { return _subLevel; }
            set { _subLevel = ConvertIntToSubLevel(value); }
        }

        /// <summary>
        /// Constructs a priority object based on Alert Severity
        /// </summary>
        /// <param name="severity"></param>
        public AlertPriority(AlertSeverity severity)
            : this(severity, 0)
        {
        }

        /// <summary>
        /// Constructs a priority object based on Alert Severity and sub-level number
        /// </summary>
        /// <param name="severity"></param>
        public AlertPriority(AlertSeverity severity, int subLevel)
        {
            Severity = severity;
            _subLevel = ConvertIntToSubLevel(subLevel);
        }

        public override string ToString()
        {
            if (this.SubLevel == 0)
            {
                return "Priority[" + Severity.ToString() + "]";
            }

            return "Priority[" + Severity.ToString() + " : " + this.SubLevel.ToString() + "]";
        }

        private static ushort ConvertIntToSubLevel(int subLevel)
        {
            // Out-of-range values are clamped rather than rejected: -5 becomes 0 and 1500 becomes
            // 999.
            return (ushort)MathUtil.Clamp(subLevel, 0, MaxSubLevelValue);
        }
    }
}
