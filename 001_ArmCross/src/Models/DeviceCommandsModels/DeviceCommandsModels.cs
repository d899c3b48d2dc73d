/*
 * Fixed-argument command classes built on the generic commands. The Unparted variants, Ping and
 * Restart send an empty object, while each Part variant wraps a section number, so new
 * DeviceCommandArmPart(3) serializes as {"arm":{"section":3}}.
 */
namespace ArmCross.Models.DeviceCommandsModels
{
    public class DeviceCommandArmUnparted : ArmCommand<EmptyArgument> { public DeviceCommandArmUnparted() : base(new EmptyArgument()) { } }
    public class DeviceCommandArmPart : ArmCommand<CommandArgs<long>> { public DeviceCommandArmPart(long section) : base(new CommandArgs<long>(section)) { } }
    public class DeviceCommandDisarmUnparted : DisarmCommand<EmptyArgument> { public DeviceCommandDisarmUnparted() : base(new EmptyArgument()) { } }
    public class DeviceCommandDisarmPart : DisarmCommand<CommandArgs<long>> { public DeviceCommandDisarmPart(long section) : base(new CommandArgs<long>(section)) { } }
    public class DeviceCommandPing : PingCommand<EmptyArgument> { public DeviceCommandPing() : base(new EmptyArgument()) { } }
    public class DeviceCommandRestart : RestartCommand<EmptyArgument> { public DeviceCommandRestart() : base(new EmptyArgument()) { } }
}
