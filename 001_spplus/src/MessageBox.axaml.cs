using System;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace spplus
{
    public partial class MessageBox : Window
    {
        public MessageBox()
        {
            InitializeComponent();
            Opened += OnOpened;
        }

        /// <summary>
        /// Runs on every open, clearing result, data and optional controls so nothing carries over.
        /// </summary>
        private void OnOpened(object? sender, EventArgs e)
        {
            (Result, DataContext) = (false, null);
            ShowProgressBar = ShowCancel = ShowContinue = ShowYes = ShowNo = false;
        }
    }
}
