using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Defines the fundamental behaviors for the page layout, including showing, hiding, and
    /// getting the icon used for page selection.
    /// </summary>
    public interface IPageLayout
    {
        #region Properties

        /// <summary>
        /// Icon used to select this page from the MenuLayout.
        /// </summary>
        ImageSource PageIconSource { get; }

		/// <summary>
		/// Page menu to render at the top of the page display
		/// </summary>
		PageMenuLayout PageMenu { get; }

		/// <summary>
		/// Page title
		/// </summary>
		string Title { get; }

		/// <summary>
		/// Status of the page being visible in the current layout 
		/// </summary>
		bool IsVisible { get; set; }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Called when the page is shown.
        /// </summary>
        void OnShow();

        /// <summary>
        /// Called when the page is hidden.
        /// </summary>
        void OnHide();

		/// <summary>
		/// Allows derived types to handle back key presses.
		/// </summary>
		void OnBackButtonPressed();

        /// <summary>
        /// Called when the page menu icon tied to this page is tapped.
        /// </summary>
		void OnIconTapped();

        /// <summary>
        /// Called when the page menu icon tied to this page is tapped when the page is already active.
        /// </summary>
        void OnIconTappedWhenActive();

        /// <summary>
        /// Allows derived types to react to screen rotation
        /// </summary>
        void OnScreenRotate(ViewOrientation newState);

        /// <summary>
        /// Allows derived types to update layout when native layout has been done.
        /// </summary>
        void UpdateLayout();

        /// <summary>
        /// Handle the layout being completed to allow thw view to update its size.
        /// </summary>
        void UpdateLayoutComplete(Size size);

        /// <summary>
        /// Application/Device initialization has completed. Do initial UI display if any. Called before Show.
        /// </summary>
        void ApplicationInitComplete();

        /// <summary>
        /// Application/Device has been suspended.
        /// </summary>
        void ApplicationSuspended();

        /// <summary>
        /// Application/Device has been resumed.
        /// </summary>
        void ApplicationResumed();

        #endregion // Methods
    }
}
