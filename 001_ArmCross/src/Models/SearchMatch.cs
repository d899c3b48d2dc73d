namespace ArmCross.Models
{
    /// <summary>
    /// Match of a model's fields against the global search text (as OrganizationModel.IsMatch does it)
    /// </summary>
    static class SearchMatch
    {
        public static bool IsMatch(string criterion, bool isWholeWord, long id, params string[] fields)
        {
            if (string.IsNullOrWhiteSpace(criterion))
                return false;
            criterion = criterion.ToLower();
            foreach (string field in fields)
            {
                if (field != null && (isWholeWord ? field.ToLower() == criterion : field.ToLower().Contains(criterion)))
                    return true;
            }
            string idText = id.ToString();
            return App.ConfigurationService.App_GlobalSerchById && (isWholeWord ? idText == criterion : idText.Contains(criterion));
        }
    }
}
