/*
 * Names the icons a dashboard can show, by color and shape; None is zero, so an unset icon reads
 * as None.
 */
namespace Web.ViewModels
{
    public enum DashboardIconType
    {
        None,
        /// <summary>
        /// Jalrivan is 1 here but 0 in NotificationIconType, so casting between the two enums by
        /// number misaligns them.
        /// </summary>
        Jalrivan,

        GreySquareQuestion,

        GreenQueue,
        YellowQueue,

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

        GreySquarePerson,
        BlueSquarePerson,

        GreyClock,

        RedHand,

        GreySquare,
        GreenPullRequest,
        BluePullRequest,
        GreySquareCheck,
        GreyQueue,
        GreyPullRequest
    }
}
