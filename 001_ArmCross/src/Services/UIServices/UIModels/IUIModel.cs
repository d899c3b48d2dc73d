/*
 * Layout node contract with a type, a proportion, a Dock orientation, optional string data, an
 * owning ItemUIModel, an untyped tree reference and a main hash code.
 */
using Dock.Model.Core;
using System;

namespace ArmCross.Services.UIService.Models
{
    public interface IUIModel
    {
        String? Data { get; set; }

        ItemTypeUIModel Type { get; set; }

        double Proportion { get; set; }

        Orientation Orientation { get; set; }

        Int32 MainHashCode { get; set; }

        ItemUIModel? Owner { get; set; }

        Object? TreeRef { get; set; }
    }
}
