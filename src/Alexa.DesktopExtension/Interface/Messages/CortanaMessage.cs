/*
 * Message carrying one DateTime, LastCortanaDetection, fixed by the constructor and read-only
 * afterwards.
 */
using System;

namespace Reaver.Core.Interface.Messages
{
    public class CortanaMessage : CoreMessage
    {
        public DateTime LastCortanaDetection { get; }

        public CortanaMessage(DateTime lastCortanaDetection)
        {
            LastCortanaDetection = lastCortanaDetection;
        }
    }
}
