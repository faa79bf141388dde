using System;

namespace ELDEVIK
{
    /// <summary>
    /// The State Machine for Single Cable Utilities
    /// </summary>
    public class UpdateController : UpdateModel
    {
		/// <summary>
		/// Volatile so a state written on one thread is seen by another without a lock; no other
		/// synchronisation guards it.
		/// </summary>
		private volatile UpdateStates _CurrentState;

        public override UpdateStates CurrentState
        {
            get { return _CurrentState; }
            set { _CurrentState = value; }
        }

		public UpdateController(Options theOptions)
			: base(theOptions)
		{ 
		
		}

        public override void ClearCurrentState()
        {
            _CurrentState = UpdateStates.Disconnected;
        }

        public void SetUpdating()
        {
            if (SetState(UpdateStates.Updating))
            {
                Message("Updating Scanner Firmware:");
            }
            else
            {
                Message("Unable to Perform Firmware Update");
            }
        }

        public void SetError(string message)
        {
            // Set directly rather than through SetState, so the error state is entered whatever
            // the current state.
            _CurrentState = UpdateStates.Error;
            Message("Error Condition, " + message);
        }
    }
}
