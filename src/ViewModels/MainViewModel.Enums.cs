/*
 * Declares nested enums of the partial MainViewModel without explicit values. Each member's number
 * is therefore its position from 0 in declaration order, the first member is the default, and
 * reordering members changes their numeric values.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using EvvoDex.Services;
using EvvoDex.Services.License;
using EvvoDex.Services.KkmApi;
using EvvoDex.Utils;
using EvvoDex.Views;
using EvvoDex.Models;
using DialogMessageBox = EvvoDex.Views.MessageBox;
using DialogMessageBoxButton = EvvoDex.Views.MessageBoxButton;
using DialogMessageBoxImage = EvvoDex.Views.MessageBoxImage;

namespace EvvoDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Checking is first, so an uninitialized CloudConnState reads as Checking.
        /// </summary>
        public enum CloudConnState
        {
            Checking,
            Online,
            Offline,
            Unknown
        }

        /// <summary>
        /// Private, so only code inside MainViewModel can use it.
        /// </summary>
        private enum CompleteKind
        {
            Sent,
            ProbablyDelivered,
            Rejected,
            Failed
        }

        public enum FfdCorrectionsCheck
        {
            Ok,
            VersionUndetermined,
            ReturnsRequireFfd11
        }

        /// <summary>
        /// Off is first, so an uninitialized KkmApiState reads as Off.
        /// </summary>
        public enum KkmApiState
        {
            Off,
            WaitingKkt,
            Busy,
            Online,
            NotBound,
            Running,
            Error,
            TokenUnavailable
        }
    }
}
