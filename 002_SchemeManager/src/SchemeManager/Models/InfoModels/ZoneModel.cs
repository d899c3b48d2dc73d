/*
 * Zone model that tracks affect classes, a state and a color string. Any change to the
 * AffectClasses collection created in the constructor sets State to the lowest class present, or
 * None when empty, and fires OnStateChanged. Unlike SectionModel, the color does not follow the
 * state. It is set from outside through ColorChanged or StateColorString, and either one fires
 * OnColorChanged.
 */
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using System.Collections.ObjectModel;
using System.Linq;

namespace SchemeManager.Models.InfoModels
{
    /// <summary>
    /// Модель зоны
    /// </summary>
    public class ZoneModel : ModelBase
    {
        bool pasted;

        ObservableCollection<AffectInfoModel> affectClasses;

        States state;

        string stateColorString;

        public int DeviceId { get; set; }

        public uint SectionId { get; set; }
        public string Name { get; set; } = null;

        public ZoneTypesEnum DeviceType { get; set; }

        public delegate void StateChangedHandler(States newState);
        public event StateChangedHandler OnStateChanged;

        public delegate void ColorChangedHandler();
        public event ColorChangedHandler OnColorChanged;

        public DeviceObject ZoneObject { get; set; }

        public bool Pasted
        {
            get { return this.pasted; }
            set { Set(ref pasted, value); }
        }

        public ObservableCollection<AffectInfoModel> AffectClasses
        {
            get { return this.affectClasses; }
            set { Set(ref affectClasses, value); }
        }

        public States State
        {
            get { return this.state; }
            set
            {
                this.Set(ref state, value);
                // Fires on every assignment with no sender argument, and does not update the
                // color.
                this.OnStateChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Конструктор модели зоны
        /// </summary>
        /// <param name="id">Идентификатор</param>
        public ZoneModel(uint id)
        {
            Id = (int)id;
            Pasted = false;

            AffectClasses = new ObservableCollection<AffectInfoModel>();
            // Only this collection is watched; one assigned later through the setter does not
            // update State.
            AffectClasses.CollectionChanged += AffectClasses_CollectionChanged;
        }

        private void AffectClasses_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SetColorByState();
        }

        /// <summary>
        /// Установка цвета состояния
        /// </summary>
        public void SetColorByState()
        {
            if (AffectClasses.Count>0)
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

        /// <summary>
        /// Строковой цвет
        /// </summary>
        public string StateColorString
        {
            get { return this.stateColorString; }
            set { this.Set(ref this.stateColorString, value);
                OnColorChanged?.Invoke();
            }
        }

        public ArgbColorModel StateColor
        {
            get
            {
                // Default used while no color string has been set.
                string tmp = "#ffffffff";
                if (StateColorString != null)
                {
                    tmp = StateColorString;
                }
                return ArgbColorModel.Parse(tmp);
            }
        }


        /// <summary>
        /// Entry point for outside color updates; it goes through the StateColorString setter so
        /// OnColorChanged fires.
        /// </summary>
        public void ColorChanged(string newColor)
        {
            StateColorString = newColor;
        }
    }
}
