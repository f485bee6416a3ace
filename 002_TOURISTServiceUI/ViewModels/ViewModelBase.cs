/*
 * Common base for view models, supplying property-change notification and SetProperty through
 * ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TOURISTServiceUI.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
