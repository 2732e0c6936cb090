/*
 * Builds short text commands from the form's inputs to set a price, set an intensity or query a
 * status, and passes each to the injected send delegate. The render delegate formats the raw reply
 * for display. Only the status query also parses the raw reply into labelled fields. The
 * parameterless constructor sends nothing and gets an empty reply, so that window only shows the
 * built commands. Any invalid input writes a message to the output box and sends nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Globalization;

namespace FD2TestUtility;
public partial class PriceSignTestWindow:Window
{
readonly Func<string,bool,bool,string>send;
readonly Func<string,string>render;
public PriceSignTestWindow():this((_,_,_)=>string.Empty,v=>v){}
public PriceSignTestWindow(Func<string,bool,bool,string>send,Func<string,string>render)
{InitializeComponent();this.send=send;this.render=render;
for(int i=1;i<=8;i++)LineCombo.Items.Add(i.ToString(CultureInfo.InvariantCulture));
for(int i=0;i<=5;i++)DecimalsCombo.Items.Add(i.ToString(CultureInfo.InvariantCulture));
ModeCombo.Items.Add("Manual");ModeCombo.Items.Add("Automatic");
LineCombo.SelectedIndex=0;DecimalsCombo.SelectedIndex=3;ModeCombo.SelectedIndex=0;
SetPriceButton.Click+=SetPriceButton_Click;SetIntensityButton.Click+=SetIntensityButton_Click;StatusButton.Click+=StatusButton_Click;CloseButton.Click+=CloseButton_Click;
}
private void CloseButton_Click(object? sender,RoutedEventArgs e)=>Close();
private void SetPriceButton_Click(object? sender,RoutedEventArgs e)
{if(!TryChannel(out int channel)||!int.TryParse(LineCombo.SelectedItem?.ToString(),out int line)||!int.TryParse(DecimalsCombo.SelectedItem?.ToString(),out int decimals)||!decimal.TryParse(PriceBox.Text,NumberStyles.Number,CultureInfo.InvariantCulture,out decimal price)||price<0)
{OutputBox.Text="Invalid channel, line, decimal-place, or price value.";return;}
// The price becomes an integer by multiplying by 10^decimals and rounding halves away from zero;
// 1.2345 with 3 decimals gives 1234.5, then 1235.
decimal scale=1m;for(int i=0;i<decimals;i++)scale*=10m;decimal scaled=decimal.Round(price*scale,0,MidpointRounding.AwayFromZero);
// Larger values would widen the eight-digit "00000000" field and shift the command layout.
if(scaled>99999999m){OutputBox.Text="Scaled PCC price exceeds eight digits.";return;}
string command="*H"+channel.ToString("00",CultureInfo.InvariantCulture)+line.ToString(CultureInfo.InvariantCulture)+decimals.ToString(CultureInfo.InvariantCulture)+scaled.ToString("00000000",CultureInfo.InvariantCulture);
Show(command,false);
}
private void SetIntensityButton_Click(object? sender,RoutedEventArgs e)
{if(!TryChannel(out int channel)||!int.TryParse(IntensityBox.Text,out int intensity)||intensity<0||intensity>100){OutputBox.Text="Channel or intensity is invalid; intensity must be 0-100.";return;}
// Every selection other than index 1 sends 'M'.
char mode=ModeCombo.SelectedIndex==1?'A':'M';
string command="*I"+channel.ToString("00",CultureInfo.InvariantCulture)+mode+intensity.ToString("000",CultureInfo.InvariantCulture);Show(command,false);
}
private void StatusButton_Click(object? sender,RoutedEventArgs e)
{if(!TryChannel(out int channel)){OutputBox.Text="Channel must be 1-99.";return;}
Show("*J"+channel.ToString("00",CultureInfo.InvariantCulture),true);
}
private void Show(string command,bool decodeStatus)
{string raw=send(command,true,true);string rendered=render(raw);
OutputBox.Text="TX: "+command+Environment.NewLine+"RX: "+rendered;
if(decodeStatus){string decoded=DecodeStatus(raw);if(!string.IsNullOrEmpty(decoded))OutputBox.Text+=Environment.NewLine+Environment.NewLine+decoded;}
}
internal static string DecodeStatus(string raw)
{int start=raw.IndexOf('\u0002');int end=raw.IndexOf('\u0003',start+1);if(start<0||end<=start)return string.Empty;
// Offsets 0-1 are the channel, 2 communication, 3 delivery, 4 dim mode and 5-7 intensity.
string sign=raw[(start+1)..end];if(sign.Length!=8)return string.Empty;
string communication=sign[2]=='1'?"OK":sign[2]=='2'?"DOWN":"UNKNOWN";
string delivery=sign[3] switch{'0'=>"NOT SENT",'1'=>"CURRENT",'2'=>"IN PROGRESS",'3'=>"FAILED",_=>"UNKNOWN"};
return "Channel: "+sign[..2]+Environment.NewLine+"Communication: "+communication+Environment.NewLine+"Price delivery: "+delivery+Environment.NewLine+"Dim mode: "+sign[4]+Environment.NewLine+"Intensity: "+sign.Substring(5,3);
}
/// <summary>
/// The 1-99 range fits the two-digit "00" channel field used by all three commands.
/// </summary>
private bool TryChannel(out int channel)=>int.TryParse(ChannelBox.Text,out channel)&&channel>=1&&channel<=99;
}
