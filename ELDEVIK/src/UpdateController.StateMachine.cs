/*
 * Keeps the update controller's state in a volatile field and allows the move into Updating only
 * from Connected. SetUpdating reports the outcome through Log, and SetError forces the Error state
 * with a logged message.
 */
using System;

namespace ELDEVIK
{
    /// <summary>
    /// The State Machine for Single Cable Utilities
    /// </summary>
    public partial class UpdateController
    {
		private volatile UpdateStates _CurrentState;

        public UpdateStates CurrentState
        {
            get { return _CurrentState; }
            // Assigning here bypasses the Updating check that SetState applies.
            set { _CurrentState = value; }
        }

        public void ClearCurrentState()
        {
            _CurrentState = UpdateStates.Disconnected;
        }

        /// <summary>
        /// Nothing is returned, so a refused transition shows only in CurrentState and in the log.
        /// </summary>
        public void SetUpdating()
        {
            if (SetState(UpdateStates.Updating))
            {
                Log("Updating Scanner Firmware:");
            }
            else
            {
                Log("Unable to Perform Firmware Update");
            }
        }

        /// <summary>
        /// Updating is entered only from Connected, as UpdateModel.UpdateScanner requires.
        /// </summary>
        bool SetState(UpdateStates state)
        {
            if (state == UpdateStates.Updating && _CurrentState != UpdateStates.Connected)
            {
                return false;
            }
            _CurrentState = state;
            return true;
        }

        public void SetError(string message)
        {
            _CurrentState = UpdateStates.Error;
            Log("Error Condition, " + message);
        }
    }
}
