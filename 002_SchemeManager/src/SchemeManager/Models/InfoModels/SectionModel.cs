/*
 * Section model whose state follows its affect classes. Any change to the AffectClasses collection
 * recomputes State as the lowest class present, or None when the collection is empty. Setting
 * State picks a fixed ARGB string for that state and stores it in StateColorString, which fires
 * OnColorChanged. It then fires OnStateChanged with the sender and the new state. StateColor
 * parses the stored string into an ArgbColorModel.
 */
using SchemeManager.Enums;
using System.Collections.ObjectModel;
using System.Linq;

namespace SchemeManager.Models.InfoModels
{
    /// <summary>
    /// Представление раздела
    /// </summary>
    public class SectionModel : ModelBase
    {
        public int DeviceId { get; set; }

        ObservableCollection<ZoneModel> zones;
        public ObservableCollection<ZoneModel> Zones
        {
            get { return this.zones; }
            set { this.Set(ref this.zones, value); }
        }


        public bool blink;

        string name;
        public string Name
        {

            get { return this.name; }
            set { this.Set(ref name, value); }
        }

        ObservableCollection<AffectInfoModel> affectClasses;
        public ObservableCollection<AffectInfoModel> AffectClasses
        {
            get { return this.affectClasses; }
            set { this.Set(ref affectClasses, value); }
        }


        /// <summary>
        /// Set only for Alarm, Sabotage, Fault and Attention, to the same string as
        /// StateColorString; other states leave the previous value in place.
        /// </summary>
        public string colorCache;

        States state;
        public States State
        {
            get { return this.state; }
            set
            {
                // The color update and the event run on every assignment, even for the same value.
                // The color is updated first, so OnStateChanged handlers already see the new
                // color.
                this.Set(ref state, value);
                SetColorOfSection();
                this.OnStateChanged?.Invoke(this, value);
            }
        }

        private string stateColorString;
        public string StateColorString
        {
            get { return this.stateColorString; }
            set { this.Set(ref this.stateColorString, value);
                OnColorChanged?.Invoke(this);
            }
        }

        public ArgbColorModel StateColor
        {
            get
            {
                // Falls back to the same string used for States.None while no color has been set.
                string tmp = "#7070ffff";
                if (StateColorString!=null)
                {
                    tmp = StateColorString;
                }
                return ArgbColorModel.Parse(tmp);
            }
        }
        
        public delegate void StateChangedHandler(SectionModel sender, States newState);
        public event StateChangedHandler OnStateChanged;

        public delegate void ColorChangedHandler(SectionModel sender);
        public event ColorChangedHandler OnColorChanged;

        

        public SectionModel(uint id)
        {
            Id = (int)id;
            Zones = new ObservableCollection<ZoneModel>();
            AffectClasses = new ObservableCollection<AffectInfoModel>();

            // Only the collection created here is watched; a collection assigned later through the
            // AffectClasses setter does not trigger SetState.
            AffectClasses.CollectionChanged += AffectClasses_CollectionChanged;
        }

        /// <summary>
        /// Set bacground color of section by states
        /// </summary>
        private void SetColorOfSection()
        {
            // A state with no case here leaves StateColorString unchanged, but SetBlinking still
            // runs.
            switch (State)
            {
                case States.Alarm:
                    // Тревога
                    this.colorCache = "#55FF6666";
                    this.StateColorString = "#55FF6666";
                    break;
                case States.Sabotage:
                    // Саботаж
                    this.colorCache = "#55FFAC30";
                    this.StateColorString = "#55FFAC30";
                    break;
                case States.Fault:
                    // Неисправность
                    this.colorCache = "#55FF88FF";
                    this.StateColorString =  "#55FF88FF";
                    break;
                case States.Attention:
                    // Внимание
                    this.colorCache = "#55FF9999";
                    this.StateColorString = "#55FF9999";
                    break;
                case States.Arming:
                    // Норма + взятый под охрану
                    this.StateColorString = "#5599FF99";
                    break;
                case States.Control:
                    // Контроль
                    this.StateColorString = "#55E8E88B";
                    break;
                case States.Power:
                    // Сетевое питание
                    this.StateColorString = "#55D6D6D6";
                    break;
                case States.Communication:
                    // Канал связи
                    this.StateColorString = "#55CCCCFF";
                    break;
                case States.None:
                    // Норма
                    this.StateColorString = "#7070ffff";
                    break;
            }

            SetBlinking();
        }

        /// <summary>
        /// Set will blink or no
        /// </summary>
        public void SetBlinking()
        {
            if (State != 0
            && State == States.Sabotage && State == States.Fault && State == States.Attention)
            {
                this.blink = false;
            }
        }

        /// <summary>
        /// Scans linearly for the smallest Class byte and casts it straight to States, so the class
        /// values must match the enum's numbering. Example: classes 5, 2 and 7 give (States)2.
        /// </summary>
        public void SetState()
        {
            if (AffectClasses.Count > 0)
            {
                var minClass = this.AffectClasses.First().Class;
                if (this.AffectClasses.Count > 1)
                {
                    for (int i = 1; i < this.AffectClasses.Count; i++)
                    {
                        
                        if(this.AffectClasses[i].Class<minClass)
                        {
                            minClass = this.AffectClasses[i].Class;
                        }
                    }
                }

                this.State = (States)minClass;
            }
            else
            {
                State = States.None;
            }
        }

        private void AffectClasses_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SetState();
        }
    }
}
