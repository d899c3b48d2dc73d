/*
 * An editor tool that receives pointer input: a press and a release for each button plus movement,
 * each with InputArgs, along with Reset and a hook called when the tool is selected.
 */
using SchemeManager.Models.Args;

namespace SchemeManager.Interfaces
{
    public interface ITool
    {
        string Title { get; }
        void LeftDown(InputArgs args);
        void RightDown(InputArgs args);
        void MiddleDown(InputArgs args);
        void LeftUp(InputArgs args);
        void RightUp(InputArgs args);
        void MiddleUp(InputArgs args);
        void Move(InputArgs args);
        void Reset();
        void OnSelectTool();
    }
}
