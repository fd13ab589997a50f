/*
 * Keeps the TNF objects reported by the current radio alongside a matching list of TNFViewModel
 * instances. It listens to the main view model, and whenever RadioViewModel changes it moves the
 * TNFAdded and TNFRemoved subscriptions from the old radio to the new one. An added TNF is stored
 * at once on the calling thread, while its view model is built and announced on the UI dispatcher.
 * A removed TNF is dropped from both lists, with its view model found by ID. Each list is guarded
 * by a lock on itself.
 */
using Flex.Smoothlake.FlexLib;
using SmartSDR.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace SmartSDR.ViewModels
{
    public class TNFManager
    {
        #region Private members

        private MainViewModel _mainViewModel;
        private List<TNF> _tnfList;
        private List<TNFViewModel> _tnfViewModelList;
        private RadioViewModel _radioViewModel;

        #endregion

        #region Constructors

        /// <summary>
        /// Radio events are wired only when a RadioViewModel change notice arrives; the constructor
        /// does not read the current one.
        /// </summary>
        public TNFManager(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;

            _tnfList = new List<TNF>();
            _tnfViewModelList = new List<TNFViewModel>();
        }
        #endregion

        #region Event handlers

        // handler for changes in Model of MainVM
        private void _mainViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            MainViewModel mainViewModel = sender as MainViewModel;
            // Ignores notices from any other object.
            if (mainViewModel == null || mainViewModel != _mainViewModel) return;

            if (e.PropertyName == nameof(_mainViewModel.RadioViewModel))
            {
                RadioViewModel = _mainViewModel.RadioViewModel;
            }
        }

        /// <summary>
        /// Assigning the same instance does nothing. Subscriptions follow the Radio each view model
        /// holds at the moment of the swap, and a null view model or null Radio leaves nothing
        /// subscribed on that side.
        /// </summary>
        private RadioViewModel RadioViewModel
        {
            set
            {
                lock (this)
                {
                    if (_radioViewModel == value) return;

                    if (_radioViewModel != null)
                    {
                        if (_radioViewModel.Radio != null)
                        {
                            _radioViewModel.Radio.TNFAdded -= Radio_TNFAdded;
                            _radioViewModel.Radio.TNFRemoved -= Radio_TNFRemoved;
                        }
                    }

                    _radioViewModel = value;

                    if (_radioViewModel != null)
                    {
                        if (_radioViewModel.Radio != null)
                        {
                            _radioViewModel.Radio.TNFAdded += Radio_TNFAdded;
                            _radioViewModel.Radio.TNFRemoved += Radio_TNFRemoved;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The raw TNF is stored immediately. The view model is built on the UI thread via
        /// BeginInvoke, and TNFViewModelAdded fires there only after it is in the list.
        /// </summary>
        private void Radio_TNFAdded(TNF tnf)
        {
            AddTNF(tnf);
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                TNFViewModel tvm = new TNFViewModel(tnf);
                AddTNFViewModel(tvm);
                OnTNFViewModelAdded(tvm);
            });

        }

        /// <summary>
        /// Runs on the calling thread. The view model is matched by ID rather than by instance, and
        /// TNFViewModelRemoved is raised while the list lock is still held.
        /// </summary>
        private void Radio_TNFRemoved(TNF tnf)
        {
            RemoveTNF(tnf);

            lock (_tnfViewModelList)
            {
                TNFViewModel tvm = _tnfViewModelList.FirstOrDefault(x => x.ID == tnf.ID);
                if (tvm != null)
                {
                    RemoveTNFViewModel(tvm);
                    OnTNFViewModelRemoved(tvm);
                }
            }

        }

        #endregion

        #region Event Delegates

        public delegate void TNFViewModelAddedEventHandler(TNFViewModel tvm);
        public event TNFViewModelAddedEventHandler TNFViewModelAdded;
        internal void OnTNFViewModelAdded(TNFViewModel tvm)
        {
            if (TNFViewModelAdded != null)
                TNFViewModelAdded(tvm);
        }

        public delegate void TNFViewModelRemovedEventHandler(TNFViewModel tvm);
        public event TNFViewModelRemovedEventHandler TNFViewModelRemoved;
        internal void OnTNFViewModelRemoved(TNFViewModel tvm)
        {
            if (TNFViewModelRemoved != null)
                TNFViewModelRemoved(tvm);
        }


        #endregion

        #region Public/Private methods

        private void AddTNFViewModel(TNFViewModel tvm)
        {
            lock (_tnfViewModelList)
            {
                foreach (TNFViewModel x in _tnfViewModelList) { }
                _tnfViewModelList.Add(tvm);
            }
        }

        private void RemoveTNFViewModel(TNFViewModel tvm)
        {
            lock (_tnfViewModelList)
            {
                _tnfViewModelList.Remove(tvm);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while TNFs are added or
        /// removed.
        /// </summary>
        public List<TNFViewModel> GetTNFViewModelList()
        {
            lock (_tnfViewModelList)
            {
                return _tnfViewModelList.ToList();
            }
        }

        private void AddTNF(TNF tnf)
        {
            lock (_tnfList)
            {
                foreach (TNF _tnf in _tnfList) { }
                _tnfList.Add(tnf);
            }
        }

        private void RemoveTNF(TNF tnf)
        {
            lock (_tnfList)
            {
                _tnfList.Remove(tnf);
            }
        }
        #endregion
    }
}
