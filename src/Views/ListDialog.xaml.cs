/*
 * Shows a titled, read-only list of strings with its count. When the list has no items it is
 * replaced by emptyMessage, and an optional footer line appears below. The window can be dragged
 * from anywhere and closes through OnClose.
 */
using System.Collections.Generic;
using System.Windows;
// 항목 목록 보기 창

namespace GalleRex
{
    public partial class ListDialog : Window
    {
        /// <summary>
        /// Passes a null footer, which leaves the footer hidden.
        /// </summary>
        public ListDialog(string title, List<string> items, string emptyMessage)
            : this(title, items, emptyMessage, null)
        {
        }

        public ListDialog(string title, List<string> items, string emptyMessage, string footer)
        {
            InitializeComponent();

            TitleText.Text = title;
            CountText.Text = items.Count.ToString() + "개";
            Items.ItemsSource = items;

            // An empty list still shows "0개" as its count, with the message in place of the list.
            if (items.Count == 0)
            {
                Items.Visibility = Visibility.Collapsed;
                EmptyText.Text = emptyMessage;
                EmptyText.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrEmpty(footer))
            {
                FooterText.Text = footer;
                FooterText.Visibility = Visibility.Visible;
            }

            MouseLeftButtonDown += (s, e) =>
            {
                try { DragMove(); } catch { }
            };
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
