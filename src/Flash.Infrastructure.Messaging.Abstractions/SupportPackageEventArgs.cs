/*
 * The states a support package passes through, and event args carrying one; SetSPStatus lets a
 * holder of the args change the status after creation.
 */
using System;

namespace Flash.Infrastructure.Messaging.Abstractions.Deprecated
{
    public enum SupportPackageStatus
    {
        None,
        Collecting,
        Uploading,
        Available,
        Canceled
    }

    public class SupportPackageEventArgs : EventArgs
    {
        public SupportPackageEventArgs(SupportPackageStatus status)
        {
            Status = status;
        }

        public SupportPackageStatus Status { get; private set; }

        public void SetSPStatus(SupportPackageStatus status)
        {
            Status = status;
        }
    }
}
