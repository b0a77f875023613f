/*
 * Exception carrying a plate-gripping error code plus its drawer and slot, so handlers can read
 * them without parsing the message.
 */
using System;

namespace Flash.Module.Hand
{
    public class PlateGrippingException : Exception
    {
        /// <summary>
        /// The message is "Hand module, CODE. " followed by the friendly string, which starts with
        /// the code again.
        /// </summary>
        public PlateGrippingException(int drawerId, int slotId,
            PlateGrippingErrorCode errCode) : base(
            $"Hand module, {errCode.ToString().ToUpper()}. " +
            $"{PlateGrippingErrorString.GetFriendlyErrorString(errCode, drawerId, slotId)}")
        {
            ResponseCode = errCode;
            DrawerId = drawerId;
            SlotId = slotId;
        }

        public int DrawerId { get; }
        public int SlotId { get; }
        public PlateGrippingErrorCode ResponseCode { get; }
    }
}
