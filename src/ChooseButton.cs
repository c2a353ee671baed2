/*
 * Asks for a room number and looks up its guests on the hotel server; State turns to ClientFound
 * with guests filled when the room has any.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Resto.Front.Api.IxteTra.Models;

namespace Resto.Front.Api.IxteTra
{
    public class ChooseButton : PluginWindow
    {
        /// <summary>
        /// Whatever is typed here is passed unchanged to GetGuests, which URL-encodes it into the
        /// query.
        /// </summary>
        private readonly TextBox roomNumber = new TextBox();

        /// <summary>
        /// Only Search changes this, setting ClientFound just before Close, so after the window
        /// closes None means it was closed without a successful search.
        /// </summary>
        public StateType State { get; private set; } = StateType.None;

        /// <summary>
        /// Null until a search returns at least one guest; it is set together with State, so
        /// ClientFound always comes with a non-empty list.
        /// </summary>
        public List<Guest> guests { get; private set; }

        public ChooseButton() : base("Поиск гостя")
        {
            var panel = new StackPanel();
            panel.Children.Add(new Label { Content = "Номер комнаты" });
            panel.Children.Add(roomNumber);
            SetContent(panel, CreateButton("Найти", Search), CreateButton("Отмена", (s, e) => Close()));
            roomNumber.Focus();
        }

        private void Search(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetGuests has no handler of its own, so a network failure or an error status
                // arrives here as WebException; a null or empty result keeps the window open for
                // another number.
                var found = Ixvinex.GetGuests(roomNumber.Text);
                if (found == null || found.Count == 0)
                {
                    MessageBox.Show(this, "Гости не найдены");
                    return;
                }

                // The list is stored before State and Close, so both are set by the time the
                // window closes.
                guests = found;
                State = StateType.ClientFound;
                Close();
            }
            catch (WebException ex)
            {
                // WebClient also throws WebException when the server answers with an error status,
                // so this message covers refused requests as well as lost connections.
                MessageBox.Show(this, $"Операция недоступна – проверьте интернет соединение ({ex.Message})");
            }
            catch (Exception ex)
            {
                // Any other failure, such as an answer that won't deserialize into guests, shows
                // its message and leaves the window open.
                MessageBox.Show(this, ex.Message);
            }
        }
    }
}
