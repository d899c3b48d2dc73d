/*
 * Builds device commands as one-entry dictionaries so that a JSON serializer writes them as
 * {"name": argument}. Argument classes decide the inner object: EmptyArgument gives {},
 * CommandArgs adds "section" and optionally "zone", and ScriptExecutionArgument uses its property
 * names as keys. Generic command classes fix the name, and the uppercase classes at the end fix
 * both name and argument. For example, new SGRD_ARM(2) serializes as {"arm":{"section":2}}, and
 * new SGRD_ARM() as {"arm":{}}. The remaining classes are the same shapes under other names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Команда прибору для COMMAND_SET: сериализуется в {"имя": аргументы}, напр. {"arm":{"section":1}}, {"ping":{}}
    /// </summary>
    public class DeviceCommand : Dictionary<string, object>
    {
        /// <summary>
        /// Only the single entry is added here. Because the type is a Dictionary, any further Add
        /// by a caller puts extra keys into the same JSON object.
        /// </summary>
        public DeviceCommand(string name, object argument) => Add(name, argument);
    }

    /// <summary> {} </summary>
    public class EmptyArgument
    {
    }

    /// <summary> {"section": N} </summary>
    public class CommandArgs<T>
    {
        /// <summary>
        /// The key name is fixed by the attribute, so T only chooses the number type, such as long
        /// or int.
        /// </summary>
        [JsonProperty("section")] public T Section { get; set; }

        public CommandArgs(T section) => Section = section;
    }

    /// <summary> {"section": N, "zone": M} </summary>
    public class CommandArgs<T1, T2> : CommandArgs<T1>
    {
        [JsonProperty("zone")] public T2 Zone { get; set; }

        public CommandArgs(T1 section, T2 zone) : base(section) => Zone = zone;
    }

    public class SectionArgument<T> : CommandArgs<T> { public SectionArgument(T section) : base(section) { } }
    /// <summary>
    /// Both serialize exactly like CommandArgs&lt;T&gt;: {"section": value}.
    /// </summary>
    public class NumericArgument<T> : CommandArgs<T> { public NumericArgument(T section) : base(section) { } }

    /// <summary> Аргумент сценарного выхода, как у SwitchViewModel: {"Section", "Zone", "Value"} </summary>
    public class ScriptExecutionArgument<T1, T2, T3>
    {
        /// <summary>
        /// There are no JsonProperty attributes, so with default serializer settings the keys are
        /// the capitalized property names Section, Zone and Value.
        /// </summary>
        public T1 Section { get; set; }
        public T2 Zone { get; set; }
        public T3 Value { get; set; }

        public ScriptExecutionArgument(T1 section, T2 zone, T3 value)
        {
            Section = section;
            Zone = zone;
            Value = value;
        }
    }

    public class ArmCommand<T> : DeviceCommand { public ArmCommand(T argument) : base("arm", argument) { } }
    public class DisarmCommand<T> : DeviceCommand { public DisarmCommand(T argument) : base("disarm", argument) { } }
    public class PingCommand<T> : DeviceCommand { public PingCommand(T argument) : base("ping", argument) { } }
    public class RestartCommand<T> : DeviceCommand { public RestartCommand(T argument) : base("restart", argument) { } }
    public class SectionDeleteCommand<T> : DeviceCommand { public SectionDeleteCommand(T argument) : base("section_del", argument) { } }
    public class ZoneDeleteCommand<T> : DeviceCommand { public ZoneDeleteCommand(T argument) : base("zone_del", argument) { } }
    /// <summary> Создание/изменение раздела: {"section_set": {"index", "name", "type", ["high_temp", "low_temp"]}} </summary>
    public class SessionModel<T> : DeviceCommand { public SessionModel(T argument) : base("section_set", argument) { } }
    /// <summary> Управление сценарным выходом, как у SwitchViewModel: {"State": {...}} </summary>
    public class ScriptExecutionCommand<T> : DeviceCommand { public ScriptExecutionCommand(T argument) : base("State", argument) { } }

    /// <summary> USSD-запрос: {"ussd": {"request": "*100#"}} </summary>
    public class CommandInfoForSendingModel<T> : DeviceCommand { public CommandInfoForSendingModel(T argument) : base("ussd", argument) { } }

    /// <summary>
    /// Inner argument for the USSD command; T is the type of the request text.
    /// </summary>
    public class CommandParameterModel<T>
    {
        [JsonProperty("request")] public T Request { get; set; }

        public CommandParameterModel(T request) => Request = request;
    }

    // Те же команды под другими именами
    public class ArmModel<T> : ArmCommand<T> { public ArmModel(T argument) : base(argument) { } }
    public class DisarmModel<T> : DisarmCommand<T> { public DisarmModel(T argument) : base(argument) { } }
    public class RequestArm<T> : ArmCommand<T> { public RequestArm(T argument) : base(argument) { } }
    public class RequestDisarm<T> : DisarmCommand<T> { public RequestDisarm(T argument) : base(argument) { } }
    public class ArmData<T> : CommandArgs<T> { public ArmData(T section) : base(section) { } }
    public class RequestSection<T> : CommandArgs<T> { public RequestSection(T section) : base(section) { } }
    public class RequestEmpty : EmptyArgument { }

    /// <summary>
    /// Typed as ArmCommand&lt;object&gt; so the two constructors can pass different argument
    /// classes; without a section it sends an empty object.
    /// </summary>
    public class SGRD_ARM : ArmCommand<object>
    {
        public SGRD_ARM() : base(new EmptyArgument()) { }
        public SGRD_ARM(long section) : base(new CommandArgs<long>(section)) { }
    }

    public class SGRD_DISARM : DisarmCommand<object>
    {
        public SGRD_DISARM() : base(new EmptyArgument()) { }
        public SGRD_DISARM(long section) : base(new CommandArgs<long>(section)) { }
    }

    public class SYSTEM_RESTART : RestartCommand<EmptyArgument> { public SYSTEM_RESTART() : base(new EmptyArgument()) { } }
    public class DEVICE_DOCTOR : PingCommand<EmptyArgument> { public DEVICE_DOCTOR() : base(new EmptyArgument()) { } }

    public class DEVICE_SCRIPT : ScriptExecutionCommand<ScriptExecutionArgument<long, long, int>>
    {
        /// <summary>
        /// Example: new DEVICE_SCRIPT(1, 3, 0) serializes as
        /// {"State":{"Section":1,"Zone":3,"Value":0}}.
        /// </summary>
        public DEVICE_SCRIPT(long section, long zone, int value) : base(new ScriptExecutionArgument<long, long, int>(section, zone, value)) { }
    }
}
