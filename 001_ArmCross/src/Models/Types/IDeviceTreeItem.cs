/*
 * Generic tree node contract: a named, domain-tagged IAffected item whose observable Childrens
 * collection holds TypeChildren.
 */
using ArmCross.Services.AffectService;
using System.Collections.ObjectModel;

namespace ArmCross.Models
{
    public interface IDeviceTreeItem<TypeChildren> : IAffected
    {
        string Name { get; }

        ObservableCollection<TypeChildren> Childrens { get; }

        string DomainName { get;  }
    }
}
