/*
 * Shows message boxes and picks combo box items for the GUI. Each public message method first
 * turns the app's own MessageType and MessageButtons values into the WinForms icon and button
 * values, then calls MessageBoxEx.Show. The bound variants use the window stored by BindToGUI as
 * the owner, so BindToGUI should run before them. ShowUnboundMessage passes no owner, which lets
 * it be used before any main window exists.
 */
using System;
using System.Windows.Forms;
using Core;
using VIBlend.WinForms.Utilities;

namespace Sollavan
{
    public static class GUIHelper
    {
        /// <summary>
        /// Owner window for bound message boxes. It stays null until BindToGUI stores one.
        /// </summary>
        private static MainGUI _mainGUI;

        public static void BindToGUI(MainGUI gui)
        {
            _mainGUI = gui;
        }
        
        /// <summary>
        /// Returns the user's choice as a MessageResult. Only Yes, No, OK and Cancel are mapped,
        /// which are the results the four supported button sets produce; any other DialogResult
        /// throws InvalidOperationException.
        /// </summary>
        public static MessageResult ShowMessageAndGetResponse(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon messageBoxType = SetMessageBoxType(type);
            MessageBoxButtons messageBoxButtons = SetMessageBoxButtons(buttons);

            switch (MessageBoxEx.Show(_mainGUI, message, title, messageBoxButtons, messageBoxType))
            {
                case DialogResult.Yes:
                    return MessageResult.Yes;
                case DialogResult.No:
                    return MessageResult.No;
                case DialogResult.OK:
                    return MessageResult.Ok;
                case DialogResult.Cancel:
                    return MessageResult.Cancel;
                default:
                    throw new InvalidOperationException("Unsupported dialog result.");
            }
        }

        public static void ShowMessage(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon messageBoxType = SetMessageBoxType(type);
            MessageBoxButtons messageBoxButtons = SetMessageBoxButtons(buttons);

            MessageBoxEx.Show(_mainGUI, message, title, messageBoxButtons, messageBoxType);
        }

        public static void ShowUnboundMessage(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon messageBoxType = SetMessageBoxType(type);
            MessageBoxButtons messageBoxButtons = SetMessageBoxButtons(buttons);

            MessageBoxEx.Show(message, title, messageBoxButtons, messageBoxType);
        }

        /// <summary>
        /// Maps MessageType to the WinForms icon; Exclamation becomes Warning. An undefined enum
        /// value throws ArgumentOutOfRangeException before any box is shown.
        /// </summary>
        private static MessageBoxIcon SetMessageBoxType(MessageType type)
        {
            switch (type)
            {
                case MessageType.Error:
                    return MessageBoxIcon.Error;
                case MessageType.Information:
                    return MessageBoxIcon.Information;
                case MessageType.Question:
                    return MessageBoxIcon.Question;
                case MessageType.Exclamation:
                    return MessageBoxIcon.Warning;
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>
        /// Maps MessageButtons one-to-one to the WinForms button sets, for example OkCancel to
        /// OKCancel; undefined values throw ArgumentOutOfRangeException.
        /// </summary>
        private static MessageBoxButtons SetMessageBoxButtons(MessageButtons buttons)
        {
            switch (buttons)
            {
                case MessageButtons.YesNo:
                    return MessageBoxButtons.YesNo;
                case MessageButtons.YesNoCancel:
                    return MessageBoxButtons.YesNoCancel;
                case MessageButtons.Ok:
                    return MessageBoxButtons.OK;
                case MessageButtons.OkCancel:
                    return MessageBoxButtons.OKCancel;
                default:
                    throw new ArgumentOutOfRangeException("buttons");
            }
        }

        /// <summary>
        /// Selects the first item whose Value equals valueToSelect, scanning in list order. Later
        /// duplicates are ignored, and if nothing matches the current selection is left unchanged.
        /// </summary>
        public static void SelectAppropriateComboBoxOption(ComboBox comboBox, string valueToSelect)
        {
            // The foreach casts every item it reaches to DropDownOption, so a combo box holding
            // any other item type throws InvalidCastException.
            foreach (DropDownOption item in comboBox.Items)
            {
                if (item.Value.Equals(valueToSelect))
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }
    }
}
