using System;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// HockeyApp service.
    /// </summary>
    public interface IHockeyApp
    {
        #region Events

        /// <summary>
        /// Raised when service status changes.
        /// </summary>
        event EventHandler<VelsavelServiceStatusEventArg> ServiceStatus;

        #endregion // Events

        #region Properties

        /// <summary>
        /// Returns true if service is available.
        /// </summary>
        bool IsAvailable { get; }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Enable crash reporting.
        /// </summary>
        void EnableCrashReporting();

        #endregion // Methods
    }
}
