/*
 * Builds the data set behind the site card report and opens the export window with it.
 * GenerateReportAsync creates six named tables (Zones, SiteCard, HozOrgans, GuardTime,
 * Responsibles, Authors) and adds them to one DataSet. SiteCard and Responsibles are filled as
 * they are built; Zones, HozOrgans and GuardTime are filled afterwards by the Fill methods of the
 * other part of this class, which look tables up by name. Print starts the run after schedule
 * periods have arrived, and the generating flag stops a second run while the export dialog is
 * still open.
 */
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views.SiteCard;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using DynamicData;
using FastReport;
using FastReport.Export.Html;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ArmCross.ViewModels
{
    public partial class CardWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Set while a report is being built and its export dialog is open, so a repeated Print or
        /// ShedReportReady trigger returns early instead of opening a second dialog.
        /// </summary>
        bool generating = false;

        /// <summary>
        /// Holder of five string fields describing a site for a report.
        /// </summary>
        public class SiteCardReport
        {
            public string Title { get; set; }
            public string Status { get; set; }
            public string Address { get; set; }
            public string Type { get; set; }
            public string Device { get; set; }
        }

        /// <summary>
        /// Builds only the schema of the Zones table; FillZones adds the rows. Columns are added in
        /// a different order from the one they are created in (Section comes before Name), which
        /// changes only their index, because rows are written by column name.
        /// </summary>
        public DataTable GenerateZones()
        {
            DataTable table = new DataTable();

            table.TableName = "Zones";

            DataColumn IndividualNumberColumn = GenerateColumn("PN", "System.String");
            DataColumn ZoneIndividualNumberColumn = GenerateColumn("ZonePN", "System.String");
            DataColumn SectionIndividualNumberColumn = GenerateColumn("SectionPN", "System.String");
            DataColumn nameColumn = GenerateColumn("Name", "System.String");
            DataColumn DetectorColumn = GenerateColumn("Detector", "System.String");
            DataColumn SectionColumn = GenerateColumn("Section", "System.String");

            table.Columns.Add(IndividualNumberColumn);
            table.Columns.Add(ZoneIndividualNumberColumn);
            table.Columns.Add(SectionIndividualNumberColumn);
            table.Columns.Add(SectionColumn); 
            table.Columns.Add(nameColumn);
            table.Columns.Add(DetectorColumn);

            return table;
        }

        /// <summary>
        /// Resolves the column type from its name with Type.GetType, so callers must pass full
        /// framework type names such as "System.String" or "System.Byte[]".
        /// </summary>
        public DataColumn GenerateColumn(string name, string type)
        {
            DataColumn column = new DataColumn();
            column.DataType = System.Type.GetType(type);
            column.ColumnName = name;

            return column;
        }

        /// <summary>
        /// Builds the SiteCard table and fills its single row. Compiler and checker columns are
        /// declared but left unset here.
        /// </summary>
        public DataTable GenAndFillSiteCard()
        {
            DataTable table = new DataTable();

            table.TableName = "SiteCard";

            table.Columns.Add(GenerateColumn("PN", "System.String"));
            table.Columns.Add(GenerateColumn("Name", "System.String"));
            table.Columns.Add(GenerateColumn("State", "System.String"));
            table.Columns.Add(GenerateColumn("Device", "System.String"));
            table.Columns.Add(GenerateColumn("Address", "System.String"));
            table.Columns.Add(GenerateColumn("Type", "System.String"));
            table.Columns.Add(GenerateColumn("Comment", "System.String"));
            table.Columns.Add(GenerateColumn("Header", "System.String"));
            table.Columns.Add(GenerateColumn("AddInfo", "System.String"));
            table.Columns.Add(GenerateColumn("BottomString", "System.String"));
            table.Columns.Add(GenerateColumn("Date", "System.String"));
            table.Columns.Add(GenerateColumn("EntrancePlan", "System.Byte[]"));
            table.Columns.Add(GenerateColumn("SiteLockingScheme", "System.Byte[]"));
            table.Columns.Add(GenerateColumn("Contract", "System.String"));
            table.Columns.Add(GenerateColumn("ContractDate", "System.String"));
            table.Columns.Add(GenerateColumn("OwnerPhone", "System.String"));
            table.Columns.Add(GenerateColumn("CompilerName", "System.String"));
            table.Columns.Add(GenerateColumn("CompilerPosition", "System.String"));
            table.Columns.Add(GenerateColumn("CheckerName", "System.String"));
            table.Columns.Add(GenerateColumn("CheckerPosition", "System.String"));

            DataRow row = table.NewRow();
            row["PN"] = Site.IndividualNumber;
            // The site name is wrapped in literal double quotes, so a site called Depot appears as
            // "Depot" in the report.
            row["Name"] = "\"" + Site.Name + "\"";
            // State, Device, Address and Type are read from the view models of child controls, so
            // UserControl must be a CardWindow that contains controls named StatusCtrl and
            // SiteInfoCtrl; otherwise these casts yield null and the call throws.
            row["State"] = (((UserControl as CardWindow).FindControl<StatusControl>("StatusCtrl").DataContext as StatusControlViewModel).GetStatus());
            row["Device"] = (((UserControl as CardWindow).FindControl<SiteInfoControl>("SiteInfoCtrl").DataContext as SiteInfoControlViewModel).GetDevice());
            row["Address"] = (((UserControl as CardWindow).FindControl<SiteInfoControl>("SiteInfoCtrl").DataContext as SiteInfoControlViewModel).GetAddress());
            row["Type"] = (((UserControl as CardWindow).FindControl<SiteInfoControl>("SiteInfoCtrl").DataContext as SiteInfoControlViewModel).GetSiteType());
            row["Comment"] = Site.Comment;
            // Null header, additional info and owner phone become empty strings, so the report
            // shows a blank field instead of DBNull.
            row["Header"] = Site.ExtraModel?.CardHeader != null ? Site.ExtraModel?.CardHeader : string.Empty;
            row["AddInfo"] = Site.ExtraModel?.AdditionalInfo != null ? Site.ExtraModel?.AdditionalInfo : string.Empty;

            // The resource string is used as a format pattern with the current local time in the
            // general "G" date-time form.
            row["Date"] = string.Format(App.StringResourcesService["forDate"], DateTime.Now.ToString("G"));

            row["Contract"] = Site.Contract;
            // The contract is looked up in the cache by ContractId cast to uint; if it is not
            // cached, ContractDate is left as an empty string.
            var contract = App.CacheService.CacheController.GetContract((uint)Site.ContractId);
            row["ContractDate"] = contract != null ? contract.Date.ToShortDateString() : "";
            row["OwnerPhone"] = Site.ExtraModel?.OwnerPhone != null ? Site.ExtraModel?.OwnerPhone : string.Empty;

            Bitmap bitmap = ImageSource.FirstOrDefault();
            MemoryStream stream;
            
            
            stream = new MemoryStream();
            // The first loaded bitmap is encoded into a byte array for the entrance plan; with no
            // bitmap or an empty encoding, the column stays DBNull.
            if (bitmap != null)
            {
                bitmap.Save(stream);
                var image = stream.ToArray();
                if (image.Length != 0)
                    row["EntrancePlan"] = image;
            }
            // The count is taken from Images but the bitmap from ImageSource[1]; this works
            // because both collections are filled in step, so index 1 is the second file in each.
            if (Images.Count >= 2)
            {
                stream = new MemoryStream();
                bitmap = this.ImageSource[1];
                if (bitmap != null)
                {
                    bitmap.Save(stream);
                    var image = stream.ToArray();
                    if (image.Length != 0)
                        row["SiteLockingScheme"] = image;
                }
            }
            
            table.Rows.Add(row);

            return table;
        }

        /// <summary>
        /// Schema only. FillHozOrgans writes Name, Phone and Type to each row.
        /// </summary>
        public DataTable GenerateHozOrgans()
        {
            DataTable table = new DataTable();

            table.TableName = "HozOrgans";

            DataColumn col = new DataColumn();
            col.DataType = System.Type.GetType("System.Int32");
            col.ColumnName = "Id";
            table.Columns.Add(col);

            DataColumn col1 = new DataColumn();
            col1.DataType = System.Type.GetType("System.String");
            col1.ColumnName = "Name";
            table.Columns.Add(col1);

            DataColumn col2 = new DataColumn();
            col2.DataType = System.Type.GetType("System.String");
            col2.ColumnName = "Phone";
            table.Columns.Add(col2);

            DataColumn colType = new DataColumn();
            colType.DataType = System.Type.GetType("System.String");
            colType.ColumnName = "Type";
            table.Columns.Add(colType);

            DataColumn colContacts = new DataColumn();
            colContacts.DataType = System.Type.GetType("System.String");
            colContacts.ColumnName = "Contacts";
            table.Columns.Add(colContacts); 

            return table;
        }

        /// <summary>
        /// Builds and fills the Responsibles table, one row per responsible in the site's extra
        /// model. If there is no extra model or no responsibles list, the table is empty.
        /// </summary>
        public DataTable GenerateResponsibles()
        {
            DataTable table = new DataTable();

            table.TableName = "Responsibles";
            
            table.Columns.Add(GenerateColumn("Name", "System.String"));
            table.Columns.Add(GenerateColumn("Phone", "System.String"));
            table.Columns.Add(GenerateColumn("Contacts", "System.String"));

            if (Site.ExtraModel != null && Site.ExtraModel.Responsibles != null)
            {
                foreach (Responsible r in Site.ExtraModel.Responsibles)
                {
                    DataRow row = table.NewRow();

                    row["Name"] = r.Name;
                    // Phones are passed through PhoneUtils.PhoneNumber for display, not copied
                    // raw.
                    row["Phone"] = Utils.PhoneUtils.PhoneNumber(r.Phone);
                    row["Contacts"] = r.Contacts;

                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Schema only; no rows are added here.
        /// </summary>
        public DataTable GenerateAuthors()
        {
            DataTable table = new DataTable();

            table.TableName = "Authors";

            table.Columns.Add(GenerateColumn("Name", "System.String"));
            table.Columns.Add(GenerateColumn("Position", "System.String"));

            return table;
        }

        /// <summary>
        /// Waits synchronously for the image load, which returns at once unless urlMode is set. It
        /// then marks a report as pending and requests schedule periods. The report itself is
        /// started either by LoadSchedules when no section has a schedule, or by ShedReportReady
        /// once the last schedule response arrives.
        /// </summary>
        public void Print()
        {
            Load().Wait();
            reportFired = true;
            LoadSchedules(true);
        }

        /// <summary>
        /// Asks for confirmation when the site's contract is not in the cache; answering No ends
        /// the run before the generating flag is touched. It then builds and fills the data set,
        /// collects device and domain users, and waits on the export dialog modally.
        /// </summary>
        public async Task GenerateReportAsync()
        {
            ContractModel contract = App.CacheService.CacheController.GetContract((uint)Site.ContractId);
            if (contract == null)
            {
                MessageBoxResult answer = await MB.Show(App.StringResourcesService["qNoContractDoAnyway"], App.StringResourcesService["noContract"],
                                                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer == MessageBoxResult.No)
                    return;
            }

            // Placed after the prompt, so a duplicate trigger can still show the question before
            // it is dropped here.
            if (generating)
                return;

            generating = true;

            DataSet ds = new DataSet();
            DataTable siteCard = GenAndFillSiteCard();
            DataTable guardTime = GenerateGuardTime();
            DataTable zones = GenerateZones();
            DataTable hozOrgans = GenerateHozOrgans();
            DataTable responsibles = GenerateResponsibles();
            DataTable authors = GenerateAuthors();

            // Every table must be in the set before the Fill calls below, because they fetch
            // tables from ds by name.
            ds.Tables.Add(zones);
            ds.Tables.Add(siteCard);
            ds.Tables.Add(hozOrgans);
            ds.Tables.Add(guardTime);
            ds.Tables.Add(responsibles);
            ds.Tables.Add(authors);

            FillGuardTime(ds);
            FillZones(ds);
            FillHozOrgans(ds);

            ExportCardWindow exportCardWindow = new ExportCardWindow();
            ExportCardViewModel exportCardViewModel = new ExportCardViewModel(ds, Site.Name);

            // All users of every device on the site are flattened into one collection for the
            // export view.
            exportCardViewModel.deviceUsers = new ObservableCollection<DeviceUserModel>();
            foreach (DeviceModel device in Site.Devices)
            {
                exportCardViewModel.deviceUsers.AddRange(device.DeviceUsers);
            }

            // When the current role's domain is 0 or equals the site's domain, up to five HozOrgan
            // users of the site's domain are taken from the cache. Otherwise up to five HozOrgan
            // users are taken from DelegatedUsers.
            if (App.DataService.Roles.DomainId == 0 || App.DataService.Roles.DomainId == Site.DomainId)
            {
                var users = App.CacheService.CacheController.GetUsers(null, null);
                exportCardViewModel.domainUsers = users.Where(t => t.Roles.HasFlag(RolesEnum.HozOrgan) && t.DomainId == Site.DomainId).Take(5).ToList();
            }
            else
                exportCardViewModel.domainUsers = DelegatedUsers.Where(t => t.Roles.HasFlag(RolesEnum.HozOrgan)).Take(5).ToList();

            exportCardWindow.DataContext = exportCardViewModel;
            exportCardViewModel.UserControl = exportCardWindow;

            // generating is cleared only after the dialog closes, so the guard covers the whole
            // time the export window is open.
            await exportCardWindow.ShowDialog(UserControl as Window);

            generating = false;
        }
    }
}
