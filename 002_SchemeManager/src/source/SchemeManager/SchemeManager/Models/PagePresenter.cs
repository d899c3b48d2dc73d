/*
 * Holds one page of a scheme: its name, view state, an optional background image, a grid
 * rectangle, three object layers and the current selection. It also draws and exports them.
 * Setting Substrate can enlarge the grid and raises OnSubstrateChanged, and setting SelectedObject
 * or SelectedObjects raises OnSelectedObjectChanged. Tools reach into ObjectsLayers by index:
 * index 1 holds buildings and sections, and index 2 holds devices and text objects. Draw paints
 * the grid, the layers, edit handles and overlays in that order, and ToSvgString writes the page
 * as one SVG group.
 */
using Avalonia.Media;
using SchemeManager.Controls.Objects;
using SchemeManager.Enums;
using SchemeManager.Interfaces;
using SchemeManager.Models.InfoModels;
using SchemeManager.Models.StyleModels;
using SchemeManager.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace SchemeManager.Models
{
    public class PagePresenter : ModelBase
    {
        public delegate void SelectedObjectChangedHandler();
        public event SelectedObjectChangedHandler? OnSelectedObjectChanged;

        public delegate void SubstrateChangedHandler();
        public event SubstrateChangedHandler? OnSubstrateChanged;

        private string name;
        public string Name
        {
            get => name;
            set => Set(ref name, value);
        }

        public PageStateModel PageState { get; set; }

        /// <summary>
        /// Assigning a substrate only grows the grid and never shrinks it. Each coordinate of the
        /// grid's bottom-right corner is raised to the image's bottom-right when the image reaches
        /// further. For example, a grid corner of (8000, 5000) and an image corner of (6000, 7200)
        /// give a grid corner of (8000, 7200). Assigning null leaves the grid as it is, but the
        /// change event still fires.
        /// </summary>
        private ImageObject? substrate;
        public ImageObject? Substrate
        {
            get => substrate;
            set
            {
                Set(ref substrate, value);

                if (value != null)
                {
                    if (value.BottomRight.X > Grid.BottomRight.X)
                        Grid.BottomRight.X = value.BottomRight.X;

                    if (value.BottomRight.Y > Grid.BottomRight.Y)
                        Grid.BottomRight.Y = value.BottomRight.Y;
                }

                OnSubstrateChanged?.Invoke();
            }
        }

        private TipObject? tip;
        public TipObject? Tip
        {
            get => tip;
            set => Set(ref tip, value);
        }

        private RectangleObject? selectionRectangle;
        public RectangleObject? SelectionRectangle
        {
            get => selectionRectangle;
            set => Set(ref selectionRectangle, value);
        }

        public RectangleObject Grid { get; set; }

        public ObservableCollection<ObjectsLayer> ObjectsLayers { get; set; }

        public Painter Painter { get; set; }
        public Refresher Refresher { get; set; }

        private IObject? selectedObject;
        public IObject? SelectedObject
        {
            get => selectedObject;
            set
            {
                // When the selection leaves a text object whose text is null, empty or whitespace,
                // that object is deleted from layer index 2 before the new selection is stored.
                // Reselecting the same object keeps it.
                if (selectedObject is TextObject && string.IsNullOrWhiteSpace((selectedObject as TextObject).Text) && selectedObject != value)
                    ObjectsLayers[2].Objects.Remove(selectedObject);

                Set(ref selectedObject, value);
                OnSelectedObjectChanged?.Invoke();
            }
        }

        private ObservableCollection<IObject>? selectedObjects;
        public ObservableCollection<IObject>? SelectedObjects
        {
            get => selectedObjects;
            set
            {
                Set(ref selectedObjects, value);

                // With a non-empty collection, the first item also becomes SelectedObject. That
                // setter raises OnSelectedObjectChanged, and it is raised again below, so
                // listeners get two notifications; a null or empty collection gives one.
                if (value != null && value.Count > 0)
                    SelectedObject = value.First();

                OnSelectedObjectChanged?.Invoke();
            }
        }

        public PagePresenter(Painter painter, Refresher refresher)
        {
            // New pages start at zoom 1 with a cell size of 50.
            PageState = new PageStateModel()
            {
                Zoom = 1,
                CellSize = 50
            };

            Painter = painter;
            Refresher = refresher;

            var gridStyle = new StyleBase()
            {
                Fill = ArgbColorModel.FromUInt32(4294967295),
                Stroke = ArgbColorModel.FromUInt32(4292072403),
                Thickness = 1.0
            };

            // The grid is a rectangle from (0, 0) to (8000, 5000). Draw shows its corner points
            // when it is the selected object.
            Grid = painter.Manager.ObjectsCreator.CreateRectangle(0, 0, 8000, 5000, gridStyle, true);
            Grid.manager = painter.Manager;
            Grid.DrawGrid = true;
            Grid.DrawByGrid = true;

            // Order matters: tools add objects to ObjectsLayers[1] and ObjectsLayers[2], so
            // reordering these layers changes where buildings and devices go.
            ObjectsLayers = new ObservableCollection<ObjectsLayer>
                {
                    CreateNewLayer("Слой разделов"),
                    CreateNewLayer("Слой объектов"),
                    CreateNewLayer("Слой устройств")
                };
        }

        private ObjectsLayer CreateNewLayer(string name)
        {
            return new ObjectsLayer(Refresher) { Name = name };
        }

        public void Clear()
        {
            // Before a layer is emptied, every zone shown in a building's sections gets Pasted
            // reset to false. DeviceTool then treats those zones as not yet placed.
            foreach (var layer in ObjectsLayers)
            {
                foreach (var b in layer.Objects.Where(o => o is BuildingObject))
                {
                    foreach (var s in (b as BuildingObject).Sections)
                        foreach (var z in s.ShowedZones)
                            z.Pasted = false;
                }

                layer.Objects.Clear();
            }

            SelectedObject = null;
            Painter.Manager.Invalidate?.Invoke();
        }

        /// <summary>
        /// The paint order sets the stacking. The grid goes first, then the layers in collection
        /// order, then the point handles of a selected substrate, grid or section path, then the
        /// selection rectangle, and the tip last on top. The selection tested is the one on the
        /// manager's current page.
        /// </summary>
        public void Draw(object dc, Painter painter)
        {
            Grid.Draw(dc, painter, 0, 0);

            foreach (var layer in ObjectsLayers)
                layer.Paint(dc, painter);

            if (painter.Manager.CurrentPage.SelectedObject != null && painter.Manager.CurrentPage.SelectedObject == Substrate)
                foreach (var p in Substrate.GetPoints())
                    p.Draw(dc, painter, 0, 0);

            if (painter.Manager.CurrentPage.SelectedObject != null && painter.Manager.CurrentPage.SelectedObject == Grid)
                foreach (var p in Grid.GetPoints())
                    p.Draw(dc, painter, 0, 0);

            if (painter.Manager.CurrentPage.SelectedObject != null && painter.Manager.CurrentPage.SelectedObject is PathObject && (painter.Manager.CurrentPage.SelectedObject as PathObject).Type == ObjectTypesEnum.Section)
                foreach (var p in (painter.Manager.CurrentPage.SelectedObject as PathObject).GetPoints())
                    p.Draw(dc, painter, 0, 0);

            if (SelectionRectangle != null)
                SelectionRectangle.Draw(dc, painter, 0, 0);

            if (Tip != null)
                Tip.Draw(dc, painter, 0, 0);
        }

        public string ToSvgString(int id)
        {
            var sb = new StringBuilder();

            sb.Append($"<g id=\"page_{id}\" class=\"page\" name=\"{Name}\">");

            if (Substrate != null)
            {
                // The substrate's source is chosen in priority order. A FileName starting with
                // "Substrate|" uses the parameterless export; otherwise a non-blank Url is passed,
                // then a non-blank Path. If none of these applies, the parameterless export is
                // used.
                if (!string.IsNullOrWhiteSpace(Substrate.FileName) && Substrate.FileName.StartsWith("Substrate|"))
                    sb.Append(Substrate.ToSvgString());
                else if (!string.IsNullOrWhiteSpace(Substrate.Url))
                    sb.Append(Substrate.ToSvgString(Substrate.Url));
                else if (!string.IsNullOrWhiteSpace(Substrate.Path))
                    sb.Append(Substrate.ToSvgString(Substrate.Path));
                else
                    sb.Append(Substrate.ToSvgString());
            }

            foreach (var layer in ObjectsLayers)
                sb.Append(layer.ToSvgString());

            sb.Append("</g>");

            return sb.ToString();
        }
    }
}
