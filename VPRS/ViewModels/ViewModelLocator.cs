/*
 * Sets the MvvmLight SimpleIoc container as the global service locator and registers the view
 * models and services. The properties resolve through ServiceLocator, and SimpleIoc returns one
 * shared instance per type, so every caller sees the same view model. Also defines event data for
 * a range with optional rover, beacon and status bytes.
 */
using System;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using IndoorPositioningSystem.Files;

namespace VPRS.ViewModels
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // Must run before any getter or Cleanup, since they all resolve through
            // ServiceLocator.Current.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<IRecentFiles, RecentFileSettings>();
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<FilesViewModel>();
            SimpleIoc.Default.Register<NavigationViewModel>();
            // True makes SimpleIoc create MessageHandler now rather than on first request, so it
            // exists even if Messages is never read.
            SimpleIoc.Default.Register<MessageHandler>(true);
        }

        public FilesViewModel Files
        {
            get
            {
                return ServiceLocator.Current.GetInstance<FilesViewModel>();
            }
        }

        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        public MessageHandler Messages
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MessageHandler>();
            }
        }

        public NavigationViewModel Navigation
        {
            get
            {
                return ServiceLocator.Current.GetInstance<NavigationViewModel>();
            }
        }

        /// <summary>
        /// Stops the serial port's parser thread, which would otherwise keep the process running.
        /// </summary>
        public static void Cleanup()
        {
            ServiceLocator.Current.GetInstance<MainViewModel>().ComPort.ClosePortAndCleanup();
        }
    }

    internal class VprsMessageEventArgs : EventArgs
    {
        internal readonly double Range;
        internal readonly byte? RoverId;
        internal readonly byte? BeaconId;
        internal readonly byte? Status;

        internal VprsMessageEventArgs(double range, byte? roverId, byte? beaconId, byte? status)
        {
            Range = range;
            RoverId = roverId;
            BeaconId = beaconId;
            Status = status;
        }
    }
}
