namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The level types under the names the schema tree gives them (Level.LevelTypes).
    /// </summary>
    public static class MdxLevelType
    {
        public const Level.LevelTypes Regular = Level.LevelTypes.Regular;
        public const Level.LevelTypes All = Level.LevelTypes.All;
        public const Level.LevelTypes TimeYears = Level.LevelTypes.TimeYear;
        public const Level.LevelTypes TimeHalfYears = Level.LevelTypes.TimeHalfYear;
        public const Level.LevelTypes TimeQuarters = Level.LevelTypes.TimeQuarter;
        public const Level.LevelTypes TimeMonths = Level.LevelTypes.TimeMonth;
        public const Level.LevelTypes TimeWeeks = Level.LevelTypes.TimeWeek;
        public const Level.LevelTypes TimeDays = Level.LevelTypes.TimeDay;
    }
}
