namespace ArmCross.Services.SoundService
{
	/// <summary>
	/// Values are implicit, 0 to 3, so the default is Once.
	/// </summary>
	public enum PlayingType
	{
		/// <summary>
		/// Однократное проигрывание
		/// </summary>
		Once,

		/// <summary>
		/// Зацикливание проигрывания с паузой
		/// </summary>
		RepeatWithGap,

		/// <summary>
		/// Непрерывное зацикливание проигрывания
		/// </summary>
		RepeatContinuously,

		/// <summary>
		/// Проигрывания фиксированное количество раз
		/// </summary>
		RepeatSeveralTimes
		
	}
}
