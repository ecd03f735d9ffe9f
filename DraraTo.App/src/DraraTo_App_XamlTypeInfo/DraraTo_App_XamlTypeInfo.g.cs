#pragma warning disable 1591

namespace DraraTo.App.DraraTo_App_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private void StaticInitializer_45_TaskbarProgress()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Services.TaskbarProgress).TypeHandle);
        }
    
        private void StaticInitializer_46_TrayIcon()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Services.TrayIcon).TypeHandle);
        }
    
        private void StaticInitializer_47_Notifier()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Services.Notifier).TypeHandle);
        }
    
        private void StaticInitializer_48_Color()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }
    
        private void StaticInitializer_49_Byte()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Byte).TypeHandle);
        }
    
        private void StaticInitializer_50_CornerRadius()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle);
        }
    
        private void StaticInitializer_51_Thickness()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }
    
        private void StaticInitializer_52_RadialGradientBrush()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.RadialGradientBrush).TypeHandle);
        }
    
        private void StaticInitializer_54_IObservableVector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Foundation.Collections.IObservableVector<global::Microsoft.UI.Xaml.Media.GradientStop>).TypeHandle);
        }
    
        private void StaticInitializer_57_CompositionColorSpace()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.CompositionColorSpace).TypeHandle);
        }
    
        private void StaticInitializer_60_AboutArt()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.AboutArt).TypeHandle);
        }
    
        private void StaticInitializer_62_AboutPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.AboutPage).TypeHandle);
        }
    
        private void StaticInitializer_64_DiskImageArt()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.DiskImageArt).TypeHandle);
        }
    
        private void StaticInitializer_65_ProgressBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }
    
        private void StaticInitializer_67_ProgressBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }
    
        private void StaticInitializer_68_TeachingTip()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTip).TypeHandle);
        }
    
        private void StaticInitializer_69_TeachingTipPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode).TypeHandle);
        }
    
        private void StaticInitializer_70_TeachingTipHeroContentPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode).TypeHandle);
        }
    
        private void StaticInitializer_71_TeachingTipTailVisibility()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility).TypeHandle);
        }
    
        private void StaticInitializer_73_TeachingTipTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings).TypeHandle);
        }
    
        private void StaticInitializer_74_UsbSdArt()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.UsbSdArt).TypeHandle);
        }
    
        private void StaticInitializer_75_PartitionArt()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.PartitionArt).TypeHandle);
        }
    
        private void StaticInitializer_76_HomePage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.HomePage).TypeHandle);
        }
    
        private void StaticInitializer_77_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
    
        private void StaticInitializer_78_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
    
        private void StaticInitializer_79_LeaveScanDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.LeaveScanDialog).TypeHandle);
        }
    
        private void StaticInitializer_81_LicensePage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.LicensePage).TypeHandle);
        }
    
        private void StaticInitializer_82_LowMemoryDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.LowMemoryDialog).TypeHandle);
        }
    
        private void StaticInitializer_83_RepairArt()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.RepairArt).TypeHandle);
        }
    
        private void StaticInitializer_84_ContentTemplateSelector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.ContentTemplateSelector).TypeHandle);
        }
    
        private void StaticInitializer_85_RadioButtons()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons).TypeHandle);
        }
    
        private void StaticInitializer_87_TreeView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeView).TypeHandle);
        }
    
        private void StaticInitializer_88_TreeViewSelectionMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode).TypeHandle);
        }
    
        private void StaticInitializer_90_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }
    
        private void StaticInitializer_91_TreeViewNode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }
    
        private void StaticInitializer_92_TreeViewItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItem).TypeHandle);
        }
    
        private void StaticInitializer_95_TreeViewItemTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_96_ScanPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.ScanPage).TypeHandle);
        }
    
        private void StaticInitializer_97_ToolsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::DraraTo.App.Views.ToolsPage).TypeHandle);
        }

    private void MapAdd_0_XamlControlsResources( object instance, global::System.Object key,global::System.Object item)
    {
        global::System.Collections.Generic.IDictionary<global::System.Object, global::System.Object> that =
        (global::System.Collections.Generic.IDictionary<global::System.Object, global::System.Object>)instance;

        that.Add(key,item);
    }

    private void VectorAdd_22_IList( object instance, global::System.Object item)
    {
        global::System.Collections.Generic.ICollection<global::System.Object> that =
        (global::System.Collections.Generic.ICollection<global::System.Object>)instance;
        that.Add(item);
    }

    private void VectorAdd_54_IObservableVector( object instance, global::System.Object item)
    {
        global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Media.GradientStop> that =
        (global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Media.GradientStop>)instance;
        global::Microsoft.UI.Xaml.Media.GradientStop newItem = (global::Microsoft.UI.Xaml.Media.GradientStop)item;
        that.Add(newItem);
    }

    private void VectorAdd_90_IList( object instance, global::System.Object item)
    {
        global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode> that =
        (global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance;
        global::Microsoft.UI.Xaml.Controls.TreeViewNode newItem = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)item;
        that.Add(newItem);
    }
    }
}

#pragma warning restore 1591
