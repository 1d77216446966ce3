/*
 * Builds the whole main window in one constructor: it resolves the data folder and language from
 * the environment and a settings file, loads the window icon and derives a green variant, parses
 * the page layout from inline XAML, looks up its named elements, and wires every event handler.
 * The local and quota sources are created from the resolved folder and rebuilt together whenever
 * the user picks another folder. Handlers funnel into shared Render, RenderRows and
 * QueueResponsiveLayout calls, so any input change repaints from the current fields. A preview
 * window stops after loading fixed sample data; a normal window then starts three timers and
 * begins sampling once loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
namespace WorkMonitor {
 public sealed partial class MainWindow:Window {
  /// <summary>
  /// The preview flag marks a fixture window; hidden starts the window invisible and off the
  /// taskbar, and en is only the starting language until the saved settings are read.
  /// </summary>
  public MainWindow(bool preview,bool en,bool hidden=false){
   // The guard runs before any field is set, so a rejected preview leaves no partly built window
   // behind.
   if(preview && !TestDesktop.IsIsolated) throw new InvalidOperationException("Test and preview windows require the isolated desktop.");
   fixture=preview;startHidden=hidden;english=en;
   // The folder is chosen in three steps, and the later steps win: the environment variable, then
   // a dot-folder under the user profile if that variable is blank, then a non-blank second line
   // of the settings file.
   root=Environment.GetEnvironmentVariable("CODEX_HOME");
   if(string.IsNullOrWhiteSpace(root)) root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
   // The settings file is read line by line: line one "en" selects English and any other text
   // selects French; line two, if not blank, replaces the folder; line three "taskbar" turns
   // minimize-to-tray off and any other text turns it on. Missing lines keep the current values,
   // any read error is swallowed, and preview windows never read the file.
   if(!preview) try{if(File.Exists(settings)){string[] saved=File.ReadAllLines(settings);if(saved.Length>0)english=saved[0].Trim()=="en";if(saved.Length>1&&!string.IsNullOrWhiteSpace(saved[1]))root=saved[1];if(saved.Length>2)minimizeToTray=saved[2].Trim()!="taskbar";}}catch{}
   // Both sources are built only after the folder is final, so they see the saved folder rather
   // than the environment default.
   local=new LocalSource(root);
   quotaSource=new QuotaSource(root);
   Title="Work Monitor · "+Updater.Current;
   Width=1100;Height=860;MinWidth=540;MinHeight=340;
   // The largest frame by pixel width is picked from the embedded icon and passed through FitBed.
   // A missing resource is turned into an exception on purpose, so it lands in the same empty
   // catch as a decode failure and leaves Icon unset.
   try{using(Stream icon=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("WorkMonitor.BaseBed")){if(icon==null)throw new IOException("Missing embedded bed icon");Icon=FitBed(new IconBitmapDecoder(icon,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames.OrderByDescending(f=>f.PixelWidth).First());}}catch{}
   // The loaded icon is kept as the red variant, and the green variant below is derived from it.
   redBed=Icon;
   // With no icon loaded, the green variant is never built.
   if(redBed!=null) {
    // Converting to Bgra32 fixes the byte order to blue, green, red, alpha, so the loop below can
    // index the channels by offset.
    FormatConvertedBitmap converted=new FormatConvertedBitmap((BitmapSource)redBed,PixelFormats.Bgra32,null,0);
    // Each pixel takes four bytes. For example, a 64-pixel-wide, 64-pixel-high frame has a stride
    // of 256 and a buffer of 16384 bytes.
    int stride=converted.PixelWidth*4; byte[] greenPixels=new byte[stride*converted.PixelHeight]; converted.CopyPixels(greenPixels,stride,0);
    // Only strongly red pixels are recoloured, namely those whose red exceeds 1.3 times both green
    // and blue, and for them the red and green bytes are swapped. For example, R=200, G=40, B=30
    // passes, because 200 > 52 and 200 > 39, and becomes R=40, G=200. Grey or mixed pixels such as
    // R=120, G=100 fail the test and are left as they are.
    for(int offset=0;offset<greenPixels.Length;offset+=4){int r=greenPixels[offset+2],g=greenPixels[offset+1],b=greenPixels[offset];if(r>g*1.3 && r>b*1.3){greenPixels[offset+2]=(byte)g;greenPixels[offset+1]=(byte)r;}}
    // The result is rebuilt at 96 DPI and frozen, which makes it immutable and usable outside the
    // thread that created it.
    var recolored=BitmapSource.Create(converted.PixelWidth,converted.PixelHeight,96,96,PixelFormats.Bgra32,null,greenPixels,stride);recolored.Freeze();greenBed=recolored;
   }
   WindowStartupLocation=WindowStartupLocation.CenterScreen;
   // Outside preview, the size and the minimum size are clamped to the work area so the window
   // fits small screens. For example, a work area 768 high gives Height 768 while MinHeight stays
   // 340. A zero-height work area skips the clamp.
   if(!preview){var workArea=SystemParameters.WorkArea;if(workArea.Height>0){Height=Math.Min(Height,workArea.Height);MinHeight=Math.Min(MinHeight,workArea.Height);Width=Math.Min(Width,workArea.Width);MinWidth=Math.Min(MinWidth,workArea.Width);}}
   // The window itself is transparent and the parsed root grid paints the dark background.
   Background=Brushes.Transparent;
   // The whole visual tree is parsed at runtime, and elements are reached afterwards by name, so
   // each Name in this markup must match a FindName call below. The vertical scrollbar track is
   // direction-reversed, and a horizontal trigger undoes that and swaps the page commands. The tab
   // control template shows its Tag, which holds the row count and the search box, between the tab
   // strip and the selected content.
   Foreground=B("#f7e7c8");FontFamily=new FontFamily("Segoe UI");Content=XamlReader.Parse(@"<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Background='#101b24'>
<Grid.Resources>
 <Style TargetType='ScrollBar'>
  <Setter Property='Width' Value='20'/><Setter Property='Background' Value='#101b24'/>
  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
   <Border Background='{TemplateBinding Background}' CornerRadius='8' Padding='2'>
    <Track Name='PART_Track' Orientation='{TemplateBinding Orientation}' Minimum='{TemplateBinding Minimum}' Maximum='{TemplateBinding Maximum}' Value='{TemplateBinding Value}' ViewportSize='{TemplateBinding ViewportSize}' IsDirectionReversed='True'>
     <Track.DecreaseRepeatButton><RepeatButton Name='decrease' Command='ScrollBar.PageUpCommand' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
     <Track.Thumb><Thumb Name='handle' MinHeight='0' MinWidth='0' Margin='0' Background='#d8bb88'><Thumb.Template><ControlTemplate TargetType='Thumb'><Border Name='grip' Background='{TemplateBinding Background}' CornerRadius='6'/><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='grip' Property='Background' Value='#f7e7c8'/></Trigger><Trigger Property='IsDragging' Value='True'><Setter TargetName='grip' Property='Background' Value='#ffffff'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
     <Track.IncreaseRepeatButton><RepeatButton Name='increase' Command='ScrollBar.PageDownCommand' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
    </Track>
   </Border>
   <ControlTemplate.Triggers><Trigger Property='Orientation' Value='Horizontal'><Setter Property='Width' Value='Auto'/><Setter Property='Height' Value='20'/><Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/><Setter TargetName='handle' Property='MinHeight' Value='0'/><Setter TargetName='handle' Property='MinWidth' Value='0'/><Setter TargetName='decrease' Property='Command' Value='ScrollBar.PageLeftCommand'/><Setter TargetName='increase' Property='Command' Value='ScrollBar.PageRightCommand'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.35'/></Trigger></ControlTemplate.Triggers>
  </ControlTemplate></Setter.Value></Setter>
 </Style>

 <Style TargetType='TabControl'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TabControl'><Grid KeyboardNavigation.TabNavigation='Local'><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions><StackPanel Margin='0,2,0,2'><TabPanel IsItemsHost='True'/><ContentPresenter Margin='0,6,0,4' Content='{TemplateBinding Tag}'/></StackPanel><ContentPresenter Grid.Row='1' Name='PART_SelectedContentHost' ContentSource='SelectedContent'/></Grid></ControlTemplate></Setter.Value></Setter></Style>
 <Style TargetType='TabItem'><Setter Property='Foreground' Value='#f7e7c8'/><Setter Property='Background' Value='#24343f'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TabItem'><Border Name='tabBorder' Background='{TemplateBinding Background}' Padding='14,8' Margin='0,0,8,0' CornerRadius='7'><ContentPresenter ContentSource='Header' TextElement.Foreground='{TemplateBinding Foreground}'/></Border><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter Property='Background' Value='#d8bb88'/><Setter Property='Foreground' Value='#101b24'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
 <Style TargetType='Button'><Setter Property='Background' Value='#24343f'/><Setter Property='Foreground' Value='#f7e7c8'/><Setter Property='BorderThickness' Value='0'/><Setter Property='Padding' Value='14,10'/><Setter Property='Margin' Value='0,0,8,0'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border Background='{TemplateBinding Background}' CornerRadius='7' Padding='{TemplateBinding Padding}' Opacity='{TemplateBinding Opacity}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='0.8'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.4'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
 <Style TargetType='TextBox'><Setter Property='Background' Value='#17242e'/><Setter Property='Foreground' Value='#f7e7c8'/><Setter Property='BorderBrush' Value='#34424c'/><Setter Property='Padding' Value='10,9'/><Setter Property='CaretBrush' Value='White'/><Setter Property='VerticalContentAlignment' Value='Center'/></Style>
 <Style TargetType='ComboBox'><Setter Property='Padding' Value='9,8'/><Setter Property='Foreground' Value='#101b24'/><Setter Property='MinWidth' Value='130'/></Style>
</Grid.Resources>
<ScrollViewer Name='pageScroll' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled' CanContentScroll='False'><StackPanel Name='page' Margin='20'>
 <WrapPanel Name='pageHeader'><StackPanel Margin='0,0,24,8'><TextBlock Text='Work Monitor' FontSize='27' FontWeight='SemiBold'/><TextBlock Name='subtitle' Margin='0,8,0,0' Foreground='#b6c4ce' TextWrapping='Wrap' MaxWidth='{Binding ActualWidth, ElementName=pageHeader}'/></StackPanel><WrapPanel VerticalAlignment='Top'><Button Name='fullscreenButton' Padding='9,8' Margin='0,0,8,8'/><Button Name='traySettingsButton' Padding='9,8' Margin='0,0,8,8'/><Border Background='#24343f' CornerRadius='5' Padding='12,8' Margin='0,0,12,8'><TextBlock Name='badge' Foreground='#d8bb88'/></Border><ComboBox Name='language' Width='135' Margin='0,0,0,8'><ComboBoxItem Content='Français'/><ComboBoxItem Content='English'/></ComboBox></WrapPanel></WrapPanel>
 <StackPanel Name='pageToolbar' Margin='0,10,0,8'><WrapPanel><Button Name='folder'/><Button Name='update'/><CheckBox Name='startupOption' Foreground='#f7e7c8' VerticalAlignment='Center' Margin='0,0,12,0' MaxWidth='{Binding ActualWidth, ElementName=pageToolbar}'><CheckBox.ContentTemplate><DataTemplate><TextBlock Text='{Binding}' TextWrapping='Wrap'/></DataTemplate></CheckBox.ContentTemplate></CheckBox><Button Name='quotaButton'/><Button Name='quotaRefresh'/><TextBlock Name='updateStatus' Foreground='#b6c4ce' VerticalAlignment='Center' TextWrapping='Wrap' MaxWidth='200'/></WrapPanel><TextBlock Name='quotaSummary' Visibility='Collapsed'/><Border Background='#17242e' BorderBrush='#34424c' BorderThickness='1' CornerRadius='12' Padding='12' Margin='0,12,0,0'><StackPanel><WrapPanel Name='quotaHeader'><TextBlock Name='quotaTitle' FontSize='18' FontWeight='SemiBold' Foreground='#d8bb88' Margin='0,0,14,4' TextWrapping='Wrap' MaxWidth='{Binding ActualWidth, ElementName=quotaHeader}'/><TextBlock Name='quotaStamp' Foreground='#b6c4ce' FontSize='12' VerticalAlignment='Center' TextWrapping='Wrap' MaxWidth='{Binding ActualWidth, ElementName=quotaHeader}'/></WrapPanel><ScrollViewer Name='quotaScroll' VerticalScrollBarVisibility='Disabled' HorizontalScrollBarVisibility='Disabled' Margin='0,10,0,0'><WrapPanel Name='quotaCards'/></ScrollViewer></StackPanel></Border></StackPanel>
 <Border Name='pageStop' Background='#17242e' BorderBrush='#34424c' BorderThickness='1' CornerRadius='12' Padding='12'><StackPanel><WrapPanel VerticalAlignment='Center'><StackPanel Margin='0,0,8,14'><TextBlock Name='labelHours' Foreground='#b6c4ce' Margin='0,0,0,8'/><TextBox Name='hours' Width='75'/></StackPanel><StackPanel Margin='0,0,8,14'><TextBlock Name='labelMinutes' Foreground='#b6c4ce' Margin='0,0,0,8'/><TextBox Name='minutes' Width='75'/></StackPanel><StackPanel Margin='0,0,20,14'><TextBlock Name='labelSeconds' Foreground='#b6c4ce' Margin='0,0,0,8'/><TextBox Name='seconds' Width='75'/></StackPanel><Button Name='arm' Background='#d8bb88' Foreground='#101b24' FontWeight='SemiBold' VerticalAlignment='Bottom' Margin='0,0,8,14'/><Button Name='cancel' VerticalAlignment='Bottom' Margin='0,0,0,14'/></WrapPanel><TextBlock Name='delayError' Foreground='#e3b568' TextWrapping='Wrap' Margin='0,0,0,9'/><TextBlock Name='state' FontSize='17' FontWeight='SemiBold' TextWrapping='Wrap'/><TextBlock Name='estimated' FontSize='16' Foreground='#d8bb88' Margin='0,9,0,0' TextWrapping='Wrap'/><TextBlock Name='coverage' Foreground='#b6c4ce' Margin='0,8,0,0' TextWrapping='Wrap'/></StackPanel></Border>

 <TabControl Name='conversationTabs' Height='260' Margin='0,8,0,0' SelectedIndex='0' Background='#101b24' BorderThickness='0'><TabControl.Tag> <Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions><TextBlock Name='count' ToolTip='{Binding Text, RelativeSource={RelativeSource Self}}' Foreground='#f7e7c8' FontSize='15' FontWeight='SemiBold' VerticalAlignment='Center' TextTrimming='CharacterEllipsis'/><TextBox Name='search' Grid.Column='1' Width='245'/></Grid></TabControl.Tag>
 <TabItem Name='localTab'><TabItem.Header>Work locaux</TabItem.Header>
 <DataGrid Name='table' Background='#14212b' Foreground='#f7e7c8' BorderBrush='#34424c' BorderThickness='1' AutoGenerateColumns='False' IsReadOnly='True' CanUserAddRows='False' CanUserDeleteRows='False' CanUserSortColumns='False' SelectionMode='Single' SelectionUnit='FullRow' RowHeight='44' ScrollViewer.HorizontalScrollBarVisibility='Auto' ScrollViewer.VerticalScrollBarVisibility='Auto' HeadersVisibility='Column' GridLinesVisibility='Horizontal' HorizontalGridLinesBrush='#34424c' AlternatingRowBackground='#17242e' RowBackground='#14212b' FontSize='13'>
 <DataGrid.Resources><Style TargetType='DataGridColumnHeader'><Setter Property='Background' Value='#24343f'/><Setter Property='Foreground' Value='#b6c4ce'/><Setter Property='Padding' Value='12,12'/><Setter Property='FontWeight' Value='SemiBold'/></Style><Style TargetType='DataGridCell'><Setter Property='Padding' Value='9,0'/><Setter Property='BorderThickness' Value='0'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='DataGridCell'><Border Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter VerticalAlignment='Center'/></Border></ControlTemplate></Setter.Value></Setter></Style></DataGrid.Resources>
 <DataGrid.Columns><DataGridTemplateColumn Width='75'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Mark}' Foreground='{Binding Color}' FontSize='21' HorizontalAlignment='Center'/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn><DataGridTextColumn Binding='{Binding Name}' Width='*' MinWidth='200'/><DataGridTextColumn Binding='{Binding Project}' Width='160'/><DataGridTextColumn Binding='{Binding Source}' Width='140'/><DataGridTemplateColumn Width='135'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Status}' Foreground='{Binding Color}'/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn></DataGrid.Columns>
 </DataGrid>
 </TabItem><TabItem Name='chatTab'><TabItem.Header>ChatGPT</TabItem.Header>
 <DockPanel><TextBlock Name='chatNote' DockPanel.Dock='Top' Foreground='#e3b568' TextWrapping='Wrap' Margin='0,0,0,8'/>
 <DataGrid Name='chatTable' Background='#14212b' Foreground='#f7e7c8' BorderBrush='#34424c' BorderThickness='1' AutoGenerateColumns='False' IsReadOnly='True' CanUserAddRows='False' CanUserDeleteRows='False' CanUserSortColumns='False' SelectionMode='Single' SelectionUnit='FullRow' RowHeight='44' ScrollViewer.HorizontalScrollBarVisibility='Auto' ScrollViewer.VerticalScrollBarVisibility='Auto' HeadersVisibility='Column' GridLinesVisibility='Horizontal' HorizontalGridLinesBrush='#34424c' AlternatingRowBackground='#17242e' RowBackground='#14212b' FontSize='13'>
 <DataGrid.Resources><Style TargetType='DataGridColumnHeader'><Setter Property='Background' Value='#24343f'/><Setter Property='Foreground' Value='#b6c4ce'/><Setter Property='Padding' Value='12,12'/><Setter Property='FontWeight' Value='SemiBold'/></Style><Style TargetType='DataGridCell'><Setter Property='Padding' Value='9,0'/><Setter Property='BorderThickness' Value='0'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='DataGridCell'><Border Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter VerticalAlignment='Center'/></Border></ControlTemplate></Setter.Value></Setter></Style></DataGrid.Resources>
 <DataGrid.Columns><DataGridTemplateColumn Width='75'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Mark}' Foreground='{Binding Color}' FontSize='21' HorizontalAlignment='Center'/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn><DataGridTextColumn Binding='{Binding Name}' Width='*' MinWidth='200'/><DataGridTextColumn Binding='{Binding Project}' Width='160'/><DataGridTextColumn Binding='{Binding Source}' Width='170'/><DataGridTemplateColumn Width='185'><DataGridTemplateColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Status}' Foreground='{Binding Color}'/></DataTemplate></DataGridTemplateColumn.CellTemplate></DataGridTemplateColumn></DataGrid.Columns>
 </DataGrid>
 </DockPanel></TabItem></TabControl>
 <WrapPanel Name='pageFooter' Margin='0,15,0,0'><TextBlock Name='footer' Foreground='#b6c4ce' TextWrapping='Wrap' MaxWidth='{Binding ActualWidth, ElementName=pageFooter}' VerticalAlignment='Center' Margin='0,0,15,8'/><Button Name='open' Margin='0,0,0,8' VerticalAlignment='Center'/></WrapPanel>
</StackPanel></ScrollViewer></Grid>");
   // Names are looked up from the parsed root grid. A name absent from the markup yields null, and
   // the cast passes it through unnoticed until first use.
   Grid grid=(Grid)Content;
   // The refresh button has its own handler, while the quota button only opens the quota display.
   quotaScroll=(ScrollViewer)grid.FindName("quotaScroll");quotaCards=(WrapPanel)grid.FindName("quotaCards");quotaTitle=(TextBlock)grid.FindName("quotaTitle");quotaStamp=(TextBlock)grid.FindName("quotaStamp");quotaSummary=(TextBlock)grid.FindName("quotaSummary");quotaButton=(Button)grid.FindName("quotaButton");quotaRefresh=(Button)grid.FindName("quotaRefresh");quotaRefresh.Click+=QuotaRefreshClick;quotaButton.Click+=delegate {ShowQuotas();};
   // Fixture windows always show the option unchecked; otherwise it reflects the registry entry
   // found under StartupKey and StartupName.
   startupOption=(CheckBox)grid.FindName("startupOption");startupOption.IsChecked=!fixture && StartupEnabled(StartupKey,StartupName);startupOption.Click+=delegate{
    // Fixtures never touch the real startup setting.
    if(fixture)return;
    // By the time Click fires, the checkbox has already toggled, so IsChecked holds the value the
    // user asked for.
    bool current=startupOption.IsChecked==true;
    // If the write fails, the checkbox is flipped back so it keeps matching the real setting, and
    // the warning is shown in the current language.
    try{WriteStartup(current,StartupKey,StartupName);}
    catch(Exception error){startupOption.IsChecked=!current;MessageBox.Show(this,(english?"Could not change automatic startup: ":"Le lancement automatique n’a pas pu être modifié : ")+error.Message,"Work Monitor",MessageBoxButton.OK,MessageBoxImage.Warning);}
   };
   // A manual check passes true and prompts; the five-minute timer passes false and stays silent.
   update=(Button)grid.FindName("update");updateStatus=(TextBlock)grid.FindName("updateStatus");update.Click+=CheckUpdateClick;
   // These lookups must run before Translate and Render, which write into these text blocks and
   // read these boxes.
   subtitle=(TextBlock)grid.FindName("subtitle");badge=(TextBlock)grid.FindName("badge");state=(TextBlock)grid.FindName("state");estimated=(TextBlock)grid.FindName("estimated");count=(TextBlock)grid.FindName("count");coverage=(TextBlock)grid.FindName("coverage");footer=(TextBlock)grid.FindName("footer");labelMinutes=(TextBlock)grid.FindName("labelMinutes");hours=(TextBox)grid.FindName("hours");seconds=(TextBox)grid.FindName("seconds");labelHours=(TextBlock)grid.FindName("labelHours");labelSeconds=(TextBlock)grid.FindName("labelSeconds");delayError=(TextBlock)grid.FindName("delayError");minutes=(TextBox)grid.FindName("minutes");search=(TextBox)grid.FindName("search");arm=(Button)grid.FindName("arm");cancel=(Button)grid.FindName("cancel");
   // The open button and double-click read the two data grids and the tab control found here to
   // pick the selected row.
   folder=(Button)grid.FindName("folder");open=(Button)grid.FindName("open");language=(ComboBox)grid.FindName("language");table=(DataGrid)grid.FindName("table");conversationTabs=(TabControl)grid.FindName("conversationTabs");localTab=(TabItem)grid.FindName("localTab");chatTab=(TabItem)grid.FindName("chatTab");chatTable=(DataGrid)grid.FindName("chatTable");chatNote=(TextBlock)grid.FindName("chatNote");
   // Changing the selected tab must repaint the table it shows.
   conversationTabs.SelectionChanged+=(sender,e)=>{if(ReferenceEquals(e.Source,conversationTabs))Render();};
   // Column 1 of both grids is the name column; its minimum width of 200 from the markup is raised
   // to 260. One shared style trims long names with an ellipsis and shows the full name as a
   // tooltip bound to the row.
   chatTable.Columns[1].MinWidth=260;table.Columns[1].MinWidth=260;var columnTextStyle=new Style(typeof(TextBlock));columnTextStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));columnTextStyle.Setters.Add(new Setter(ToolTipProperty,new Binding("Name")));((DataGridTextColumn)table.Columns[1]).ElementStyle=columnTextStyle;((DataGridTextColumn)chatTable.Columns[1]).ElementStyle=columnTextStyle;
   // A language change retranslates, saves settings outside preview with errors ignored, and
   // repaints. Search edits repaint only the rows, while the delay boxes trigger a full Render so
   // the state and estimate follow the typed delay.
   language.SelectedIndex=english?1:0;language.SelectionChanged+=delegate{english=language.SelectedIndex==1;Translate();if(!preview)try{SaveSettings();}catch{}Render();};search.TextChanged+=delegate{RenderRows();};hours.TextChanged+=delegate{Render();};minutes.TextChanged+=delegate{Render();};seconds.TextChanged+=delegate{Render();};
   // The shutdown delegate is assigned before the preview early return, so fixture windows hold it
   // as well.
   shutdownAction=Shutdown.Run;
   // Unparsable delay input returns without arming anything and without clearing an earlier
   // shutdownError. A valid delay, in total seconds, clears any previous shutdown error before
   // arming.
   arm.Click+=delegate{long initialdelay;if(!StopController.ParseDelay(hours.Text,minutes.Text,seconds.Text,out initialdelay))return;shutdownError="";stop.ArmSeconds(initialdelay);Render();};
   // Cancel is followed by Render so the state text drops the pending stop at once.
   cancel.Click+=delegate{stop.Cancel();Render();};
   // Only a confirmed dialog applies the change; the dialog's Tag carries its text box. A new
   // folder resets everything tied to the old one: the local source is rebuilt, the quota source
   // is disposed before being replaced, quotas and the latest snapshot are emptied, any armed stop
   // is cancelled, the second tab's catalog goes back to its loading error, its relay is dropped
   // and its poll marker is reset.
   folder.Click+=delegate{Window dialog=Input(T("Dossier de l’application","Application folder"),T("Dossier .codex contenant state_5.sqlite :",".codex folder containing state_5.sqlite:"),root);bool? result=dialog.ShowDialog();if(result==true){root=((TextBox)dialog.Tag).Text;local=new LocalSource(root);quotaSource.Dispose();quotaSource=new QuotaSource(root);quotas=new QuotaSnapshot();SaveSettings();stop.Cancel();latest=new Snapshot();chatCatalog=new Snapshot{Error="CHATGPT_LOADING"};chatRelay=null;lastChatPoll=-100;Render();}};
   // The grid is chosen by tab index, where 1 is the second tab and anything else is the local
   // table. An empty selection or a fixture window does nothing, and failures to launch the URL
   // through the shell are ignored.
   open.Click+=delegate{var selection=conversationTabs.SelectedIndex==1?(DataGrid)chatTable:table;DisplayRow row=selection.SelectedItem as DisplayRow;if(row!=null && !fixture)try{Process.Start(new ProcessStartInfo(row.Url){UseShellExecute=true});}catch{}};
   // Double-click reuses the open button's handler but only while that button is enabled, so both
   // paths follow the same rules.
   chatTable.MouseDoubleClick+=delegate{if(open.IsEnabled)open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));};table.MouseDoubleClick+=delegate{if(open.IsEnabled)open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));};
   // Fixture windows skip HandleClose unless lifecycle auditing is on. After closing, a window
   // that has a shell icon rebuilds a status icon beside it from the bundled asset and the red
   // icon's bytes, then points shortcuts at it and refreshes it, with errors ignored. The closed
   // flag is set first, then the tray, armed stop, all three timers, quota source and quota window
   // are shut down.
   Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs e){if(fixture && !auditLifecycle)return;HandleClose(e);};Closed+=delegate{if(!fixture && shellRedIcon!=null)try{var activity=ShellIdentity.WriteActivityIcon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","minecraft-bed.ico"),Path.Combine(Path.GetDirectoryName(shellRedIcon),"bed-status.ico"),File.ReadAllBytes(shellRedIcon));ShellIdentity.UpdateActivityShortcuts(activity.Path);ShellIdentity.RefreshIconResource(activity.Path);}catch{}closed=true;DisposeTray();stop.Cancel();timer.Stop();quotaTimer.Stop();updateTimer.Stop();quotaSource.Dispose();if(quotaWindow!=null){quotaWindow.Close();}};
   fullscreenButton=(Button)grid.FindName("fullscreenButton");fullscreenButton.Click+=delegate{ToggleFullscreen();};
   traySettingsButton=(Button)grid.FindName("traySettingsButton");traySettingsButton.Click+=delegate{OpenTraySettings();};
   // Keys are caught in the preview phase so the fullscreen handler sees them before child
   // controls do.
   PreviewKeyDown+=HandleFullscreenKey;
   // The tray is set up before the StateChanged handler below, which hides the window into it on
   // minimize.
   InitTray();
   // Minimizing hides the window only when minimize-to-tray is on, and fixtures do so only under
   // lifecycle auditing. Any other state is remembered in restoreState, so a restore can return to
   // normal or maximized.
   StateChanged+=delegate{if(WindowState==WindowState.Minimized){if(minimizeToTray && (!fixture || auditLifecycle))Hide();}else restoreState=WindowState;};
   // Outside fixtures, the window is moved back onto a visible screen once it has loaded, and a
   // --tray start then hides it to the notification area.
   Loaded+=delegate{if(!fixture){EnsureOnScreen();InitializeStartupWindow();}};
   // A second launch posts InstanceWindow.RestoreMessage; WindowHook receives it once the handle exists.
   SourceInitialized+=delegate{System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle).AddHook(WindowHook);};
   // Translate runs once every named element exists and fills the labels and buttons; the tab
   // headers in the markup carry only default texts until then.
   Translate();
   pageScroll=(ScrollViewer)grid.FindName("pageScroll");page=(StackPanel)grid.FindName("page");
   pageHeader=(FrameworkElement)grid.FindName("pageHeader");pageToolbar=(FrameworkElement)grid.FindName("pageToolbar");pageStop=(FrameworkElement)grid.FindName("pageStop");pageFooter=(FrameworkElement)grid.FindName("pageFooter");
   // Every size change of the page sections, the window, the scroller or the note, and every tab
   // switch, routes through the one QueueResponsiveLayout call.
   foreach(FrameworkElement fit in new FrameworkElement[]{pageHeader,pageToolbar,pageStop,pageFooter})fit.SizeChanged+=delegate{QueueResponsiveLayout();};SizeChanged+=delegate{QueueResponsiveLayout();};Loaded+=delegate{QueueResponsiveLayout();};pageScroll.SizeChanged+=delegate{QueueResponsiveLayout();};conversationTabs.SelectionChanged+=delegate{QueueResponsiveLayout();};chatNote.SizeChanged+=delegate{QueueResponsiveLayout();};
   // The sampling timer is joined here, so a fixture window started by a check samples its rows.
   timer.Tick+=TimerTick;
   // A preview window loads fixed quota data from inline JSON, sets the update status to current,
   // loads fixture rows as a complete snapshot, retranslates and renders, then returns. No timers
   // start, no startup entry is written and no live sampling happens.
   if(preview){quotas=QuotaParser.Parse(new JavaScriptSerializer().DeserializeObject("{\"rateLimits\":{\"limitId\":\"codex\",\"planType\":\"plus\",\"primary\":{\"usedPercent\":35,\"windowDurationMins\":300,\"resetsAt\":1791620000}}}"),new JavaScriptSerializer().DeserializeObject("{\"summary\":{\"lifetimeTokens\":1234567},\"dailyUsageBuckets\":[{\"startDate\":\"2026-10-09\",\"tokens\":12345}]}"),null,new DateTime(2026,10,9));quotas.ReadAt=DateTime.Now;SetUpdateStatus("current",Updater.Current);InitFixtures();latest=new Snapshot{Complete=true,Rows=samples};Translate();Render();return;}
   // The one-second timer drives TimerTick, which was attached above so preview windows have it
   // too.
   timer.Interval=TimeSpan.FromSeconds(1);timer.Start();
   // Quotas are reread every 30 seconds, separately from the row sampling.
   quotaTimer.Interval=TimeSpan.FromSeconds(30);quotaTimer.Tick+=QuotaTimerTick;quotaTimer.Start();
   // The update check runs every five minutes in its silent mode.
   updateTimer.Interval=TimeSpan.FromMinutes(5);updateTimer.Tick+=UpdateTimerTick;updateTimer.Start();
   // A normal launch with the startup option checked rewrites the startup entry, ignoring errors.
   // A hidden start sets opacity to zero and removes the taskbar button rather than skipping Show,
   // so the window still loads and its Loaded handlers still run.
   if(startupOption.IsChecked==true)try{WriteStartup(true,StartupKey,StartupName);}catch{}if(startHidden){Opacity=0;ShowInTaskbar=false;}
   // The first sample runs after load. If it reports no state database, a silent update check
   // follows at once instead of waiting five minutes, and it is passed the hidden-start flag.
   Loaded+=async delegate{await SampleAsync();if(latest.Error=="NO_STATE_DB")await UpdateNow(false,startHidden);};
  }
 }
}
