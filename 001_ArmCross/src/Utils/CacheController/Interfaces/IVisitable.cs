/*
 * A struct passes itself to an IStructVisitor, whose overload for that struct type produces the
 * result of type T.
 */
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Interfaces
{
    public interface IVisitable<T>
    {
        T Accept(IStructVisitor<T> visitor);
    }

    /// <summary>
    /// Each visitor must implement all fourteen overloads with one return type, even if it only
    /// ever sees one struct kind.
    /// </summary>
    public interface IStructVisitor<T>
    {
        T Visit(Contract contract);
        T Visit(Contractor contractor);
        T Visit(Device device);
        T Visit(DeviceUser deviceUser);
        T Visit(Domain domain);
        T Visit(Event @event);
        T Visit(Locale locale);
        T Visit(Location location);
        T Visit(Organization organization);
        T Visit(Person person);
        T Visit(Section section);
        T Visit(Site site);
        T Visit(User user);
        T Visit(Zone zone);
    }
}
