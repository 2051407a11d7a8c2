/*
 * Builds an error dialog saying that a failed job was skipped and that the following jobs continue
 * after a countdown. The constructor sets an error-icon message and one OK button bound to
 * OkCommand. ShowDialog writes the message from JobTitle and WaitTime at show time, starts the
 * button's timer, then calls the base dialog.
 */
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using System;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;

namespace Rendario.Applications.Perseus.JobDirector.Dialogs
{
    public class JobErrorDialogViewModel : MessageDialogViewModel<ISimpleMessageContentViewModel>
    {
        #region Private Fields

        /// <summary>
        /// Kept so that ShowDialog can start its timer and OnDispose can detach it.
        /// </summary>
        private ButtonViewModel okButton;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Defaults to 10 seconds and is read only by ShowDialog, so it can be changed after
        /// construction.
        /// </summary>
        public TimeSpan WaitTime { get; set; }
        public string JobTitle { get; set; }

        #endregion Public Properties

        #region Public Constructors

        public JobErrorDialogViewModel(string jobTitle) : base()
        {
            WaitTime = TimeSpan.FromSeconds(10);
            JobTitle = jobTitle;
            Title = "Job error";
            Content = new SimpleMessageContentViewModel { DialogIcon = DialogIcon.Error };
            this.okButton = new ButtonViewModel(this.OkCommand) { Text = "OK" };
            this.Buttons.Add(this.okButton);
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Hides rather than overrides the base method, so a call through a base-typed reference
        /// skips the message and timer setup. With the default WaitTime, the message ends "in 10
        /// seconds...".
        /// </summary>
        public new Result ShowDialog()
        {
            this.Content.Message = "Job \"" + JobTitle + "\" skipped due to failure.  Continuing with following jobs in " +
                WaitTime.TotalSeconds.ToString("N0") + " seconds...";
            this.okButton.StartTimer(WaitTime);
            return base.ShowDialog();
        }

        #endregion Public Methods

        #region Protected Methods

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // The button is removed from Buttons before it is disposed, so the collection
                // never holds a disposed button.
                this.Buttons.Remove(this.okButton);
                this.okButton.Dispose();
                this.okButton = null;
            }
            base.OnDispose(disposing);
        }

        #endregion Protected Methods
    }
}
