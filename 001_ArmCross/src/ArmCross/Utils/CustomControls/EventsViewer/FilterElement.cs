/*
 * A filter entry made of a key, a selector, a type and a data object; Icon and Description are
 * read from Data only when it is a ClassModel, and are null otherwise.
 */
using ArmCross.Services.ClassesService.Models;
using System;

namespace ArmCross.Utils.CustomControls.EventsViewer
{
    public class FilterElement
    {
        public int KeyId { get; set; }
        public string Selector { get; set; }
        public Type Type { get; set; }
        public object Data { get; set; }
        /// <summary>
        /// Takes the icon name of the first element of Actives.
        /// </summary>
        public string? Icon => (Data as ClassModel)?.Actives[0].Icon.Name;
        public string? Description => (Data as ClassModel)?.Description;
    }
}
