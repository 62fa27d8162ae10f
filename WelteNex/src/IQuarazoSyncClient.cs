/*
 * Declares the members a sync status display must expose so other code can set label texts, show
 * or hide labels and buttons, and set a progress value.
 */
namespace WelteNex
{
    interface IQuarazoSyncClient
    {
        string LabelCurrentActionText { get; set; }
        string LabelSyncStatusText { get; set; }
        string LabelOtherInformationText { get; set; }
        string LabelLastSyncedText { get; set; }
        string LabelErrorsText { get; set; }
        string LabelVersion1Text { get; set; }
        string LabelVersion2Text { get; set; }
        int ProgressBarValue { get; set; }
        bool LabelCurrentActionTextVisibility { get; set; }
        bool LabelSyncStatusTextVisibility { get; set; }
        bool LabelOtherInformationTextVisibility { get; set; }
        bool LabelErrorsTextVisibility { get; set; }
        bool LabelViewErrorLogVisibility { get; set; }
        bool ButtonCancelVisibility { get; set; }
        bool ButtonSyncNowVisibility { get; set; }
        bool ButtonPauseVisibility { get; set; }
        bool ButtonResumeVisibility { get; set; }
        /// <summary>
        /// Unlike the other buttons, which expose only visibility, the cancel button also has a
        /// settable caption and an enabled flag.
        /// </summary>
        string ButtonCancelText { get; set; }
        bool ButtonCancelEnabled { get; set; }
    }
}
