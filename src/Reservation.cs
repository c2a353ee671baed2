/*
 * Shows the guests of a room and returns the id of the one picked in GuestId; closing without a
 * choice leaves GuestId empty.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.IxteTra
{
    /// <summary>
    /// One entry in the list: Name is the text the list box shows, and Id is the value Reservation
    /// hands back.
    /// </summary>
    public class ReservationItem
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// Holds the room number used in the window title and the items the list binds to; both are
    /// fixed at construction.
    /// </summary>
    public class ReservationViewModel
    {
        public ReservationViewModel(string roomNumber, List<ReservationItem> items)
        {
            RoomNumber = roomNumber;
            Items = items;
        }

        public string RoomNumber { get; }
        public List<ReservationItem> Items { get; }
    }

    public class Reservation : PluginWindow
    {
        public string GuestId { get; private set; }

        public Reservation(IViewManager viewManager, ReservationViewModel viewModel) : base($"Комната {viewModel.RoomNumber}")
        {
            // The list is bound directly to Items, and DisplayMemberPath makes each row show the
            // item's Name.
            var list = new ListBox { ItemsSource = viewModel.Items, DisplayMemberPath = nameof(ReservationItem.Name) };
            SetContent(list, CreateButton("Выбрать", (s, e) =>
            {
                // With nothing picked, the as-cast and ?. leave GuestId null, the same result as
                // Отмена.
                GuestId = (list.SelectedItem as ReservationItem)?.Id;
                Close();
            }), CreateButton("Отмена", (s, e) => Close()));
        }
    }
}
