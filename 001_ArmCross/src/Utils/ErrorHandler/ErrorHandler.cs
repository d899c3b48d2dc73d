/*
 * Turns a negative server result code into localised text from the string resources. -2, -3, -5
 * and -6 have their own messages. Any other code gets the generic unknown-error text with the code
 * appended, e.g. -4 yields "<unknown error text> (-4)".
 */
namespace ArmCross.Utils.ErrorHandler
{
    /// <summary>
    /// Текст ошибки по коду result ответа сервера (result &lt; 0).
    /// </summary>
    public static class ErrorHandler
    {
        public static string GetErrorMessage(this int result)
        {
            switch (result)
            {
                case -2:
                    return App.StringResourcesService["userInactive"];
                case -3:
                    return App.StringResourcesService["ehUserDoesNotExist"];
                case -5:
                    return App.StringResourcesService["ehNoRights"];
                case -6:
                    return App.StringResourcesService["ehInvalidPassword"];
                default:
                    return $"{App.StringResourcesService["ehUnknownError"]} ({result})";
            }
        }
    }
}
