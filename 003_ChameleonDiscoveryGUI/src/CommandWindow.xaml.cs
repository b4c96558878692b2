/*
 * Runs a terminal-style console over a ChameleonPort in a WPF TextBox. Typed characters are
 * intercepted by the preview handlers and collected in nextCommand. Enter or RunQuery sends the
 * line through port.Transaction, and DrawDisplay rewrites the text after the last prompt so that
 * only the current line and any new reply change. A history list with a blank entry at its end
 * drives recall with Up, Down and Escape. When a sent line contains ACCESS=SERVICE or
 * ACCESS=FACTORY, the next line is treated as a password: it is echoed as asterisks under a PASS>
 * prompt, dropped from history and masked in the reply, and PasswordEntryEvent signals its start
 * and end.
 */
namespace ChameleonDiscoveryGUI 
{
  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using CommsLibrary;

  /// <summary>
  /// Interaction logic for CommandWindow.xaml
  /// </summary>
  public partial class CommandWindow : Window 
  {
    /// <summary>
    /// Raised with true when an ACCESS=SERVICE or ACCESS=FACTORY line is sent from the keyboard,
    /// and with false once the following password line has been sent; RunQuery never raises it.
    /// </summary>
    public event PasswordEntryEventSignature PasswordEntryEvent;
    public ChameleonPort port;
    /// <summary>
    /// Characters typed since the last prompt; this is what gets sent as the command on Enter, and
    /// it is emptied after each send.
    /// </summary>
    private string nextCommand = "";
    /// <summary>
    /// Reply waiting to be drawn; DrawDisplay shows it once and then clears it.
    /// </summary>
    private string theReply = "";
    /// <summary>
    /// Keyboard sends are inserted before the blank entry added in the constructor, so the blank
    /// stays last and stepping Down past the newest command gives an empty line.
    /// </summary>
    private List<string> previousCommands;
    /// <summary>
    /// Position in previousCommands used by Up and Down; -1 after Escape, which stops recall until
    /// the next send sets the index again.
    /// </summary>
    private int previousCommandIndex = -1;
    /// <summary>
    /// True between sending an ACCESS command and sending the line that follows it.
    /// </summary>
    private bool passwordEntry = false;
    /// <summary>
    /// True while the display ends with a PASS&gt; prompt, which tells DrawDisplay to cut back to
    /// that prompt instead of the normal one.
    /// </summary>
    private bool passwordEntryInProgress = false;
    private bool Touchscreen;
    
    public CommandWindow(ChameleonPort Port, bool touchScreen)
    {
      this.InitializeComponent();
      this.Touchscreen = touchScreen;
      this.port = Port;
      if (null != port)
      {
        this.textBox.Text += port.PromptText + " ";
      }
      this.textBox.SelectionStart = this.textBox.Text.Length;
      this.textBox.ScrollToEnd();
      this.textBox.Focus();
      // The single blank entry gives Up and Down a valid starting point at index 0 before anything
      // has been sent.
      this.previousCommands = new List<string>();
      this.previousCommands.Add("");
      this.previousCommandIndex = 0;
    }

    public void RunQuery(string query)
    {
      // The query is sent with a trailing carriage return, and that same text is what is stored in
      // history.
      this.nextCommand = query + "\r";

      // Send the command to the unit
      string reply = string.Empty;
      // When the port is missing or disconnected, nothing is sent and the reply stays empty, but
      // the query is still recorded and a redraw still happens.
      if (null != this.port && this.port.Connected)
      {
          this.port.Transaction(this.nextCommand, out reply);
      }

      // Record sent command
      this.previousCommands.Add(this.nextCommand);
      // Add puts the query after the trailing blank entry, so it becomes the last item and the
      // index points at it rather than at a blank line.
      this.previousCommandIndex = this.previousCommands.Count - 1;

      // A query ends any pending password entry without raising PasswordEntryEvent.
      this.passwordEntry = false;
      this.nextCommand = "";
      this.theReply = reply;
      this.DrawDisplay();
    }

    private void textBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (null != this.port && this.port.Connected)
      {
        switch (e.Key)
        {
          // Right is left unhandled, so the TextBox moves the caret itself.
          case Key.Right: break;
          case Key.Back: 
          {
            // Trimming the buffer and marking the key handled keeps the TextBox from erasing
            // prompt text; DrawDisplay then rebuilds the visible line from the shortened buffer.
            if (nextCommand.Length > 0)
            {
              nextCommand = nextCommand.Substring(0, nextCommand.Length - 1);
            }
            this.DrawDisplay();
            e.Handled = true;
            break;
          }
          case Key.Up:
          {
            // During password entry, Up and Down are swallowed so that no earlier command appears
            // after the PASS> prompt.
            if (!this.passwordEntry)
            {
              if (this.previousCommandIndex != -1)
              {
                if (this.previousCommandIndex >= 0)
                {
                  // Index 0 is a floor: with history ["a", "b", ""] and index 2, Up shows "b",
                  // then "a", and then stays on "a".
                  if (this.previousCommandIndex != 0)
                  {
                    this.previousCommandIndex -= 1;
                  }
                  this.nextCommand = this.previousCommands[this.previousCommandIndex];
                  DrawDisplay();
                }
              }
            }
            e.Handled = true;
            break;
          }
          case Key.Down:
          {
            if (!this.passwordEntry)
            {
              if (this.previousCommandIndex != -1)
              {
                if (this.previousCommandIndex <= this.previousCommands.Count -1)
                {
                  // The last index is a ceiling: from "a" in ["a", "b", ""], Down shows "b", then
                  // the blank line, and then stays blank.
                  if (this.previousCommandIndex != this.previousCommands.Count - 1)
                  {
                    this.previousCommandIndex += 1;
                  }
                  this.nextCommand = this.previousCommands[this.previousCommandIndex];
                  DrawDisplay();
                }
              }
            }
            e.Handled = true;
            break;
          }
          case Key.Escape:
          {
            // Escape clears the line only when recall is active; setting -1 disables Up and Down
            // until Enter or RunQuery sets the index again.
            if (this.previousCommandIndex >= 0)
            {
              nextCommand = "";
              this.previousCommandIndex = -1;
              this.DrawDisplay();
              e.Handled = true;
            }
            break;
          }
        }
      }
      else
      {
        this.nextCommand = "Not Connected\n\r";
      }
    }

    private void textBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      // Enter sends the buffered line; any other character is appended to it.
      if (e.Text == "\r")
      {
        // Check if we've started a password entry attempt
        if (null != this.PasswordEntryEvent)
        {
          // The match ignores case and may occur anywhere in the line, so "access=service" also
          // starts password entry.
          if (this.nextCommand.ToUpper().Contains("ACCESS=SERVICE") || this.nextCommand.ToUpper().Contains("ACCESS=FACTORY"))
          {
            this.PasswordEntryEvent(this, new PasswordEntryEventArgs(true));
          }
        }

        // Send the command to the unit
        string reply = string.Empty;
        if (null != this.port && this.port.Connected)
        {
            this.port.Transaction(this.nextCommand, out reply);
        }

        // Record sent command
        this.previousCommands.Insert(this.previousCommands.Count - 1, this.nextCommand);
        this.previousCommandIndex = this.previousCommands.Count - 1;
        
        // If the ACCESS command was sent, parse reply and set up to handle password.
        if (this.nextCommand.ToUpper().Contains("ACCESS=SERVICE") || this.nextCommand.ToUpper().Contains("ACCESS=FACTORY"))
        {
          // From here on, the next line typed is the password; the port's echo expectation stays
          // off until that line has been sent.
          this.passwordEntry = true;
          this.port.expectEcho = false;
          this.theReply = this.nextCommand + " " + reply;
        }
        else // Otherwise, just prepare to display result
        {
          // The line just sent is the password, which sits before the trailing blank at Count - 2;
          // for example, ["ACCESS=SERVICE", "pw", ""] becomes ["ACCESS=SERVICE", ""].
          if (this.passwordEntry)
          {
            // Do not record the successful password
            this.previousCommands.Remove(this.previousCommands[this.previousCommands.Count - 2]);
            this.previousCommandIndex = this.previousCommands.Count - 1;

            // Block reply containing the password
            if (nextCommand.Length > 0 && reply.Contains(nextCommand))
            {
              // Every occurrence is replaced by ten asterisks, whatever the password's length.
              reply = reply.Replace(nextCommand, "**********");
            }

            // Unlike other replies, this one is shown without the sent line in front of it, so the
            // password is not echoed.
            this.theReply = reply;

            if (this.PasswordEntryEvent != null)
            {
              PasswordEntryEvent(this, new PasswordEntryEventArgs(false));
            }
          }
          else
          {
            // The sent line is drawn in front of its reply.
            this.theReply = this.nextCommand + " " + reply;
          }
          this.passwordEntry = false;
          if (null != this.port)
          {
            this.port.expectEcho = true;
          }
        }
        this.nextCommand = "";
        this.DrawDisplay();
      }
      else // Collect next chararcter for next command
      {
        // In password mode the character is kept out of the TextBox and DrawDisplay shows an
        // asterisk for it; otherwise the TextBox inserts the character itself while it is also
        // buffered.
        if (this.passwordEntry)
        {
          this.nextCommand += e.Text;
          e.Handled = true;
          this.DrawDisplay();
        }
        else
        {
          this.nextCommand += e.Text;
        }
      }
    }

    private void DrawDisplay()
    {
        string replyPlusPrompt = "";
        string promptText = "";
        // While disconnected, each redraw appends another "Not connected" line and leaves theReply
        // in place.
        if ((null != this.port) && this.port.Connected)
        {
            promptText = this.port.PromptText + " ";
        }
        else
        {
            this.textBox.Text += "\r\nNot connected";
            return;
        }

        // Remove previously preceding prompt to enable cut-n-paste of output data.
        int pos = this.passwordEntryInProgress ? this.textBox.Text.LastIndexOf("PASS> ") : this.textBox.Text.LastIndexOf(this.port.PromptText);
        // Everything from the last prompt onward is cut and rebuilt below; for example, with
        // prompt ">", the text "x\r\n> st" becomes "x\r\n" before "> sta" is appended.
        this.textBox.Text = this.textBox.Text.Remove(pos, this.textBox.Text.Length - pos);

        // The output depends on two choices: whether a reply is pending, and whether a password is
        // being entered.
        if (this.theReply != "")
        {
            if (this.passwordEntry)
            {
                // Show the reply with "PASS> " prompt for the next command.
                replyPlusPrompt = promptText + this.theReply + "\r\nPASS> ";
                this.passwordEntryInProgress = true;
            }
            else
            {
                // Show the reply with the normal prompt for the next command.
                replyPlusPrompt = promptText + this.theReply + "\r\n" + promptText;
                this.passwordEntryInProgress = false;
            }
        }
        else
        {
            if (this.passwordEntry)
            {
                // Hide password during entry
                string blackOut = string.Empty;
                // One asterisk per buffered character, so a buffer of "pw1" shows as "PASS> ***".
                for (int count = 0; count < this.nextCommand.Length; count++)
                {
                    blackOut += "*";
                }
                // passwordEntryInProgress keeps the value set when the ACCESS reply was drawn, so
                // it stays true while the password is typed.
                replyPlusPrompt = "PASS> " + blackOut;
            }
            else
            {
                // Just the next command to dispay -- no previous reply.
                replyPlusPrompt = promptText + this.nextCommand;
                this.passwordEntryInProgress = false;
            }
        }

        this.textBox.Text += replyPlusPrompt;
        this.textBox.SelectionStart = this.textBox.Text.Length;
        this.textBox.ScrollToEnd();
        // Clearing here means each reply is drawn once; later keystrokes only redraw the input
        // line.
        this.theReply = "";
    }

    /// <summary>
    /// Carries whether a password entry is starting (true) or finishing (false).
    /// </summary>
    public class PasswordEntryEventArgs : EventArgs
    {
      public bool PasswordEntryStart;
      public PasswordEntryEventArgs(bool PasswordEntryState)
      {
        this.PasswordEntryStart = PasswordEntryState;
      }
    }
    public delegate void PasswordEntryEventSignature(object sender, PasswordEntryEventArgs args);
    }
}
