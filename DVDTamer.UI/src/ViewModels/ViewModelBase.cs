/*
 * Shared base for view models, giving property-change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DVDTamer.UI.ViewModels;

public abstract class ViewModelBase : ObservableObject;
