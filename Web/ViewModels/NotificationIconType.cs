namespace Web.ViewModels
{
    /// <summary>
    /// Unlike DashboardIconType this has no None, so the default value 0 is Jalrivan.
    /// </summary>
    public enum NotificationIconType
    {
        Jalrivan,

        GreenPlay,
        YellowPlay,

        GreenSquareCheck,
        GreenCircleCheck,
        YellowSquareCheck,

        RedCross,
        YellowWarning,
        RedWarning,
        RedStop,

        GreenInfo,
        BlueInfo,

        Wrench,
        Review,

        GreySquarePerson,
        BlueSquarePerson,
        GreySquareClock,
        RedSquareHand,
        BluePullRequest
    }
}
