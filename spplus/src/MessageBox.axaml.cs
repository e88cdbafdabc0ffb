using System;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using PriviLin;

namespace spplus
{
    public partial class MessageBox : Window
    {
        public MessageBox()
        {
            InitializeComponent();
            OnOpened(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs once when the box is made, before a caller sets its data and buttons, clearing
        /// result, data and optional controls so nothing carries over from the layout.
        /// </summary>
        private void OnOpened(object? sender, EventArgs e)
        {
            (Result, DataContext) = (false, null);
            ShowProgressBar = ShowCancel = ShowContinue = ShowYes = ShowNo = false;
        }

        /// <summary>
        /// True once one of the buttons closed the box.
        /// </summary>
        public bool Result { get; set; }

        public bool ShowProgressBar { get => PbProgress.IsVisible; set => PbProgress.IsVisible = value; }
        public bool ShowCancel { get => BtnCancel.IsVisible; set => BtnCancel.IsVisible = value; }
        public bool ShowContinue { get => BtnContinue.IsVisible; set => BtnContinue.IsVisible = value; }
        public bool ShowYes { get => BtnYes.IsVisible; set => BtnYes.IsVisible = value; }
        public bool ShowNo { get => BtnNo.IsVisible; set => BtnNo.IsVisible = value; }

        private MessageBoxResult _clicked = MessageBoxResult.Cancel;

        /// <summary>
        /// Shows the box modal to owner, or on its own when owner is null. The task ends when the
        /// box closes and gives the button clicked; closing it otherwise gives Cancel.
        /// </summary>
        public static Task<MessageBoxResult> Show(Window? owner, string text, string title, MessageBoxButton buttons)
        {
            var box = new MessageBox { Title = title };
            box.TbText.Text = text;
            box.ShowYes = box.ShowNo = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel;
            box.ShowContinue = buttons is MessageBoxButton.Ok or MessageBoxButton.OkCancel;
            box.ShowCancel = buttons is MessageBoxButton.OkCancel or MessageBoxButton.YesNoCancel;
            var closed = new TaskCompletionSource<MessageBoxResult>();
            box.Closed += (_, _) => closed.TrySetResult(box._clicked);
            if (owner is null)
                box.Show();
            else
                box.ShowDialog(owner);
            return closed.Task;
        }

        private void Button_OnClick(object? sender, RoutedEventArgs e)
        {
            _clicked = sender == BtnYes ? MessageBoxResult.Yes
                : sender == BtnNo ? MessageBoxResult.No
                : sender == BtnContinue ? MessageBoxResult.Ok
                : MessageBoxResult.Cancel;
            Result = true;
            Close();
        }
    }
}
