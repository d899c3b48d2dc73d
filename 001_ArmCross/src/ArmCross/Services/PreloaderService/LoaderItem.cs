/*
 * Describes one preloader item: an id, a name and type name, a state and an action to run. A new
 * item starts in the NonSending state with Id 0.
 */
using System;

namespace ArmCross.Services.PreloaderService;

public enum LoaderItemStateCode : int {
    NonSending = 0,
    Sending = 1,
    Sent = 2,
    Accepted = 3,
    Declined = 4,
    Timeout = 5
}

public class LoaderItem {
    public uint Id { get; set; }

    public string Name { get; set; }

    public string TypeName { get; set; }

    public LoaderItemState State { get; set; }

    public Action Action { get; set; }

    public LoaderItem() {
        State = LoaderItemState.NonSending;
        Id = 0;
    }

    /// <summary>
    /// Renders the item as Name:TypeName-State#Id.
    /// </summary>
    public override string ToString() => $"{Name}:{TypeName}-{State}#{Id}";
}
