using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Models.OrganizationModel;

namespace ArmCross.Services.ResponseService.Responsers.OrganizationResponser
{
    /// <summary>
    /// Users, domains, organizations, contractors and contracts registered or changed: the lists open in the UI
    /// take them through the DataService events (the full lists and removals live in the cache)
    /// </summary>
    public class OrganizationResponser : Responser
    {
        [Response("OPERATOR_UPD")]
        public void UpdateUser() => App.DataService.AddUpdateUser(DozorResponseModel<UserModel>.ParseModel(Packet));

        [Response("DOMAIN_UPD")]
        public void UpdateDomain() => App.DataService.AddUpdateDomain(DozorResponseModel<DomainModel>.ParseModel(Packet));

        [Response("ORG_UPD")]
        public void UpdateOrganization() => App.DataService.AddUpdateOrganization(OrganizationModel.ParseModel(Packet));

        [Response("CONTRACTOR_UPD")]
        public void UpdateContractor() => App.DataService.AddUpdateContractor(DozorResponseModel<ContragentModel>.ParseModel(Packet));

        [Response("CONTRACT_UPD")]
        public void UpdateContract() => App.DataService.AddUpdateContract(DozorResponseModel<ContractModel>.ParseModel(Packet));
    }
}
