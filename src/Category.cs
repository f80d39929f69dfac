/*
 * A named group of boards for data binding: Name is fixed at construction, Boards starts empty,
 * and IsExpanded raises PropertyChanged only when its value actually changes, so setting the same
 * value twice notifies nobody.
 */
using System;
using System.Collections.ObjectModel;
using JaneStyleSync2ch.ViewModels;
using System.ComponentModel;

namespace JaneStyleSync2ch
{
    public class Category : ViewModelBase
    {
        public Category(String p)
        {
            this.Name = p;
            Boards = new ObservableCollection<Board>();

        }

        private bool _isExpanded;

        public ObservableCollection<Board> Boards { get; set; }
        public string Name { get; private set; }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }
    }
}
