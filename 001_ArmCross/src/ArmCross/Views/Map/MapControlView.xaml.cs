/*
 * Embeddable map control backed by a MapWindowViewModel, which keeps a back-reference to this
 * control through UserControl. The parameterless constructor always builds a default view model.
 * The other constructor builds one only when skipVM is false. MapView1Site wraps that path to show
 * a single site.
 */
using System.Collections.Generic;
using ArmCross.Models;
using ArmCross.Services.OperatorLocationService;
using ArmCross.Utils;
using ArmCross.ViewModels;
using ArmCross.ViewModels.Map;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Mapsui.Geometries;
using Mapsui.Projection;
using Mapsui.Utilities;

namespace ArmCross.Views.Map
{
    public class MapControlView : UserControl
    {
        public MapControlView()
        {
            InitializeComponent();
            var model = new MapWindowViewModel();
            model.UserControl = this;
            DataContext = model;
        }

        /// <summary>
        /// With skipVM at its default of true, no view model is created and DataContext stays unset
        /// for the caller to supply.
        /// </summary>
        public MapControlView(bool okVisible,
                              bool locationServiceNeed = true, UserModel singleGz=null, bool skipVM = true, bool viewMode=false)
        {
            InitializeComponent();
            if (!skipVM)
            {
                var model = new MapWindowViewModel(okVisible, locationServiceNeed, singleGz, viewMode);
                model.UserControl = this;
                DataContext = model;
            }
        }


        /// <summary>
        /// Shows one site without the location service; the OSM layer is initialised before the
        /// one-item site list is loaded.
        /// </summary>
        public static MapControlView MapView1Site(SiteModel site, bool viewMode = false)
        {
            // The last argument passes viewMode positionally through to the view model.
            var v = new MapControlView(okVisible: false, locationServiceNeed: false, singleGz:null, skipVM:false, viewMode);
            (v.DataContext as MapWindowViewModel).InitializeOsm();
            var l = new List<SiteModel>();
            l.Add(site);
            (v.DataContext as MapWindowViewModel).InitializeMap(l);

            return v;
        }



        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
