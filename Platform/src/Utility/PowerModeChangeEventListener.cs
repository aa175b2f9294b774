/*
 * Turns Windows system power-mode notifications into two plain events, Resuming and Suspending.
 * Each is raised with this listener as sender and empty arguments. The subscription to the system
 * event is made in the constructor, so an instance reports power changes from the moment it is
 * created.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Platform.Utility
{
    [ExcludeFromCodeCoverage]
    public class PowerModeChangeEventListener : IPowerModeChangeEventSource
    {
        #region IPowerModeChangeEventSource Members

        public event EventHandler Resuming;
        public event EventHandler Suspending;

        #endregion

        #region Constructors

        public PowerModeChangeEventListener()
        {
            SystemEvents.PowerModeChanged += (o, e) =>
                {
                    // Only Resume and Suspend are mapped; any other mode, such as a status change,
                    // falls through and raises nothing.
                    switch (e.Mode)
                    {
                        case PowerModes.Resume:
                            {
                                // Copying the delegate to a local means a handler removed between
                                // the null check and the call cannot cause a null invocation.
                                EventHandler handler = Resuming;
                                if (handler != null)
                                {
                                    handler(this, EventArgs.Empty);
                                }

                                break;
                            }
                        case PowerModes.Suspend:
                            {
                                EventHandler handler = Suspending;
                                if (handler != null)
                                {
                                    handler(this, EventArgs.Empty);
                                }

                                break;
                            }
                    }
                };
        }

        #endregion
    }
}
