namespace ArmCross.Utils.MemorySafer
{
    /// <summary>
    /// Общее для нескольких объектов значение (например, цвет состояния объединённых шлейфов и зон)
    /// </summary>
    public class MemorySafer<T>
    {
        public T Value { get; private set; }

        public MemorySafer(T value)
        {
            Value = value;
        }

        public void SetValue(T value)
        {
            Value = value;
        }
    }
}
