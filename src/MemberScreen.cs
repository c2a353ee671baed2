/*
 * Lists the guests kept for an order and stores the one the cashier picks as Selected.
 */
using System.Linq;
using System.Windows.Controls;
using Resto.Front.Api.IxteTra.Models;
using Resto.Front.Api.IxteTra.Windows;

namespace Resto.Front.Api.IxteTra
{
    public class MemberScreen : PluginWindow
    {
        public MemberScreen(HotelData data) : base("Гости")
        {
            var list = new ListBox();
            // A null guest list gives an empty list box instead of an exception.
            foreach (var guest in data.data ?? Enumerable.Empty<Guest>())
            {
                list.Items.Add(new ListBoxItem { Content = $"{guest.firstName} {guest.lastName} {guest.middleName}", Tag = guest });
            }

            // Preselects the guest whose id equals the stored guest's id; FindIndex gives -1 on no
            // match and ?? gives -1 with no list, so either leaves nothing selected.
            list.SelectedIndex = data.data?.FindIndex(g => g.id == data.Selected?.id) ?? -1;

            SetContent(list, CreateButton("Выбрать", (s, e) =>
            {
                if (list.SelectedItem is ListBoxItem item)
                {
                    // Only an actual selection replaces and saves the stored guest; pressing
                    // Выбрать with nothing picked just closes.
                    Storage.SelectGuest(data.orderId, (Guest)item.Tag);
                    Storage.Save();
                }

                Close();
            }), CreateButton("Закрыть", (s, e) => Close()));
        }
    }
}
