namespace ArmCross.Models
{
    /// <summary>
    /// Запись истории проверок по устройству (история обработки тревог)
    /// </summary>
    public class ReviewModel
    {
    }
}
