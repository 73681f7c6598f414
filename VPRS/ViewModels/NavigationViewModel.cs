/*
 * Tracks which of three views is shown: each NavigationViewType sent through the default MvvmLight
 * messenger becomes CurrentView. Each enum value carries a localizable description from the
 * project's resources.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Racelogic.Core;

namespace VPRS.ViewModels
{
    public enum NavigationViewType
    {
        [LocalizableDescription(nameof(Properties.Resources.File), typeof(Properties.Resources))]
        Browse,
        [LocalizableDescription(nameof(Properties.Resources.Settings), typeof(Properties.Resources))]
        Settings,
        [LocalizableDescription(nameof(Properties.Resources.LiveData), typeof(Properties.Resources))]
        LiveData
    }

    public class NavigationViewModel : ViewModelBase
        {
            /// <summary>
            /// Starts on Settings, so a first Settings message raises no change notification.
            /// </summary>
            private NavigationViewType currentView = NavigationViewType.Settings;
            private NavigationViewType RequestedView
            { 
                get;
                set;
            } = NavigationViewType.Settings;

            public NavigationViewModel()
            {
                // No token is given, so every NavigationViewType sent via Messenger.Default
                // reaches SetCurrentView.
                Messenger.Default.Register<NavigationViewType>(this, SetCurrentView);
            }

            public NavigationViewType CurrentView
            {
                get => currentView;
                set
                {
                    // Equal values are ignored, so sending LiveData twice raises PropertyChanged
                    // only once.
                    if (value != currentView)
                    {
                        currentView = value;
                        RaisePropertyChanged(nameof(CurrentView));
                    }
                }
            }

            private void SetCurrentView(NavigationViewType view)
            {
                CurrentView = view;
            }
        }
    }
