/*
 * Maps view models and dock items to their views by naming convention for Avalonia data
 * templating.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ArmCross.ViewModels;
using Dock.Model.Core;
using System;

namespace ArmCross;

public class ViewLocator : IDataTemplate
{
    public ViewLocator()
    {
        System.Console.WriteLine();
    }
    public Control Build(object data)
    {
        // Replaces every occurrence of ViewModel, so
        // ArmCross.ViewModels.AlarmMonitorControlViewModel becomes
        // ArmCross.Views.AlarmMonitorControlView.
        var name = data.GetType().FullName!.Replace("ViewModel", "View");
        if (name == null)
        {
            return new TextBlock { Text = "Invalid Data Type" };
        }

        // Without an assembly name this searches the calling assembly and core library; the view
        // needs a parameterless constructor, and a missing type yields a TextBlock naming it.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object data)
    {
        // Нужно учесть то, что ViewModelBase - абстр. класс и ViewModelBase - не конечный тип ViewModel, это для Дока обязательно

        return data is ViewModelBase || data is IDockable;
    }
}
