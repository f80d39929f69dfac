/*
 * Keeps an ObservableCollection whose changes run only on its owner thread, the thread that built
 * or deserialized it; calls from other threads are queued to that thread's WPF Dispatcher with
 * BeginInvoke and return before the change happens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;

using System.Windows.Threading;

namespace Comm {
    public class ObservableCollectionEx<T> : ObservableCollection<T> {
        /// <summary>
        /// Sets the owner thread after deserialization, so deserialized instances also get an
        /// owner.
        /// </summary>
        [OnDeserialized]
        void onDeserialized(StreamingContext sc) {
            _ownerThread = Thread.CurrentThread;
        }

        public ObservableCollectionEx() {
            onDeserialized(default(StreamingContext));
        }

        /// <summary>
        /// The owner thread must have a Dispatcher, because calls from other threads look it up
        /// with Dispatcher.FromThread.
        /// </summary>
        Thread _ownerThread;

        public new void Add(T item) {
            if (_ownerThread == Thread.CurrentThread)
                base.Add(item);
            else
                Dispatcher.FromThread(_ownerThread).BeginInvoke((Action)(() => Add(item)));
        }

        public new void Remove(T item) {
            if (_ownerThread == Thread.CurrentThread)
                base.Remove(item);
            else
                Dispatcher.FromThread(_ownerThread).BeginInvoke((Action)(() => Remove(item)));
        }

        public void InsertBefore(T newItem, T refItem) {
            // IndexOf runs when the action runs, so an item that is absent at that time gives -1
            // and Insert throws.
            Action act = () => base.Insert(IndexOf(refItem), newItem);
            if (_ownerThread == Thread.CurrentThread)
                act();
            else
                Dispatcher.FromThread(_ownerThread).BeginInvoke(act);
        }

        public void Clear() {
            if (_ownerThread == Thread.CurrentThread)
                base.Clear();
            else
                Dispatcher.FromThread(_ownerThread).BeginInvoke((Action)(() => Clear()));
        }
    }
}
