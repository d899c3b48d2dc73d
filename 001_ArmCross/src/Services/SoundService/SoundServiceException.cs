using System;

namespace ArmCross.Services.SoundService
{
    /// <summary>
    /// Wrong arguments of a sound to play
    /// </summary>
    public class SoundServiceException : Exception
    {
        public SoundServiceException(string message) : base(message)
        {
        }
    }
}
