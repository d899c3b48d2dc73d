/*
 * Exposes the signed-in account for display. CurrentUser is null until App.AccountService reports
 * ready, and UserType checks DomainId, then OrgId, before falling back to the server label.
 */
using ArmCross.Models;

namespace ArmCross.ViewModels.Common;

public class UserAboutViewModel : ViewModelBase
{
    public string UserType
    {
        get
        {
            if (this.CurrentUser == null) return App.StringResourcesService["unknownN"];
            else if (this.CurrentUser.DomainId != 0) return App.StringResourcesService["domainUser"];
            else if (this.CurrentUser.OrgId != 0) return App.StringResourcesService["organizationUser"];
            else return App.StringResourcesService["serverUser"];
        }
    }
    public UserModel? CurrentUser
    {
        get
        {
            if (App.AccountService?.HasReady != true) return null;
            else return App.AccountService.User;
        }
    }
    /// <summary>
    /// With no user the text is just '#', since the Id is null.
    /// </summary>
    public string LoginWithId { get => this.CurrentUser != null ? $"{this.CurrentUser.Login} ({this.CurrentUser.Id})" : $"#{CurrentUser?.Id}"; }
}
