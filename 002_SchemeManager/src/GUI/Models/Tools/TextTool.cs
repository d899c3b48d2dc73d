/*
 * Places a text object on the current page where the left button is pressed, using the pending
 * Text value, and lets the user drag it while the button stays down. LeftDown creates, selects and
 * adds the object to layer index 2. Move shifts the object, and LeftUp ends dragging.
 */
using Avalonia.Media;
using SchemeManager.Controls.Objects;
using SchemeManager.Interfaces;
using SchemeManager.Models.Args;

namespace SchemeManager.Models.Tools
{
    public class TextTool: ITool
    {
        TextObject text;
        Manager manager;
        bool beginBuild;
        public string Title
        {
            get
            {
                return "Текст";
            }
        }

        public string Text { get; set; }
        public TextTool(Manager _manager)
        {
            this.manager = _manager;
        }

        private void InitializeObject(double sx,double sy)
        {
            string text = "";
            // For null or whitespace Text no object is created, but the canvas is still redrawn.
            if (!string.IsNullOrWhiteSpace(Text))
            {
                text = Text;
                this.text = manager.ObjectsCreator.CreateTextObject(sx, sy, text, 20, false);
                manager.CurrentPage.ObjectsLayers[2].Objects.Add(this.text);
                manager.CurrentPage.SelectedObject = this.text;
                this.text.manager = this.manager;
                // Cleared so that one assigned value yields only one object.
                Text = null;
            }
            manager.Invalidate?.Invoke();
        }

        public void LeftDown(InputArgs args)
        {
            var startX = args.X;
            var startY = args.Y;
            InitializeObject(startX, startY);
            beginBuild = true;
        }

        public void LeftUp(InputArgs args)
        {
            beginBuild = false;
        }

        public void MiddleDown(InputArgs args)
        {
        }

        public void MiddleUp(InputArgs args)
        {
        }

        public void Move(InputArgs args)
        {
            if (beginBuild && text != null)
            {
                var currentX = args.X;
                var currentY = args.Y;
                // Move takes an offset, so subtracting the top-left corner puts it under the
                // cursor: a corner at (10,10) with the cursor at (15,30) moves by (5,20).
                text.Move(currentX - text.TopLeft.X, currentY - text.TopLeft.Y);
                manager.Invalidate?.Invoke();
            }
        }

        public void OnSelectTool()
        {
        }

        public void Reset()
        {
        }

        public void RightDown(InputArgs args)
        {
        }

        public void RightUp(InputArgs args)
        {
        }
    }
}
