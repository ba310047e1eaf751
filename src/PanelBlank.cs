/*
 * Shows a window around a caller's panel and reports in an ACL how it closed: t holds the outcome,
 * n the handler that closed it, and l the clicked or focused element where there is one. The Run
 * overloads open the window modally, so the result is complete when they return. The Show
 * overloads open it modeless and return the same ACL at once; it is filled later when the user
 * closes the window. An ACL found in the panel's Tag gets true in its l slot when Shift is pressed
 * and false when Shift is released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace PRIVANO.Space
{	/// <summary>
	/// Universal window for viewing data
	/// click OK or Cancel or press Key.Escape - Close
	/// T="OK" N="win_KeyDown or win_KeyUp or win_PreviewMouseLeftButtonDown" L=Source
	/// T="OK" N="menuOK_Click"      L=null
	/// T="Cancel" N="win_KeyDown" =null
	/// T="Cancel" N="menuCancel_Click" L=null
	/// </summary>
	public sealed class PanelBlank
	{	private System.Windows.Window win;
		private bool AsViewer;
		/// <summary>
		/// Returned to callers; it keeps null slots if the window closes without going through one
		/// of the handlers, for example through its title-bar button.
		/// </summary>
		private ACL Cret		=new ACL();
		/// <summary>
		/// For the ScrollViewer overloads the wrapping StackPanel has no Tag, so this stays null
		/// and Shift is not reported.
		/// </summary>
		private ACL Cpar;
		/// <summary>
		/// param1 = title      = string
		/// param2 = spBlank    = StackPanel StackPanel.Tag = ACL
	    /// param3 = fShow      = true = win.Show, false = win.ShowDialog
		/// param4 = AsViewer   = bool if true then click win does not close it
		/// </summary>
		/// <param name="title">Title of dialog box or null</param>
		/// <param name="spBlank">StackPanel with items StackPanel.Tag = ACL</param>
		public static ACL Run(string title, StackPanel spBlank)
		{	return new PanelBlank(title, spBlank,false,false,spBlank.Tag).Cret;
		}
		public static ACL Run(string title, StackPanel spBlank, bool AsViewer)
		{	return new PanelBlank(title, spBlank,false,AsViewer,spBlank.Tag).Cret;
		}
		/// <summary>
		/// Wraps the ScrollViewer in a new StackPanel so the handlers can treat the window content
		/// as a StackPanel; the ScrollViewer's Tag serves only as the icon candidate.
		/// </summary>
		public static ACL Run(string title, ScrollViewer svBlank)
		{	StackPanel spBlank=new StackPanel();
			spBlank.Children.Add(svBlank);
			return new PanelBlank(title, spBlank,false,false,svBlank.Tag).Cret;
		}
		public static ACL Run(string title, ScrollViewer svBlank, bool AsViewer)
		{	StackPanel spBlank=new StackPanel();
			spBlank.Children.Add(svBlank);
			return new PanelBlank(title, spBlank,false,AsViewer,svBlank.Tag).Cret;
		}
		public static ACL Show(string title, StackPanel spBlank)
		{	return new PanelBlank(title, spBlank,true,false,spBlank.Tag).Cret;
		}
		public static ACL Show(string title, ScrollViewer svBlank)
		{	StackPanel spBlank=new StackPanel();
			spBlank.Children.Add(svBlank);
			return new PanelBlank(title, spBlank,true,false,svBlank.Tag).Cret;
		}
		public static ACL Show(string title, StackPanel spBlank, bool AsViewer)
		{	return new PanelBlank(title, spBlank,true,AsViewer,spBlank.Tag).Cret;
		}
		public static ACL Show(string title, ScrollViewer svBlank, bool AsViewer)
		{	StackPanel spBlank=new StackPanel();
			spBlank.Children.Add(svBlank);
			return new PanelBlank(title, spBlank,true,AsViewer,svBlank.Tag).Cret;
		}
		/// <summary>
		/// tag becomes the window icon when it is an ImageSource. An exception while building or
		/// showing the window is reported in a message box and the window is closed, leaving Cret
		/// as it stood.
		/// </summary>
		public PanelBlank(string title, StackPanel spBlank, bool fShow, bool AsViewer,object tag)
		{	this.AsViewer=AsViewer;
			try
			{	if(spBlank.Tag!=null && spBlank.Tag is ACL)
				{	Cpar=spBlank.Tag as ACL;
				}
				win							=new System.Windows.Window();
				win.Top						=20.0;
				win.Left					=20.0;
				win.MinWidth				=300.0;
				// The window sizes itself to the panel but is never narrower than 300.
				win.SizeToContent			= SizeToContent.WidthAndHeight;
				if(title!=null)
				{	win.Title				= title;
				}
				if(tag!=null && tag is System.Windows.Media.ImageSource)
				{	win.Icon				= tag as System.Windows.Media.ImageSource;
				}
				win.Content					=spBlank;
				win.KeyDown					+=win_KeyDown;
				win.KeyUp					+=win_KeyUp;
				win.PreviewMouseLeftButtonDown+=win_PreviewMouseLeftButtonDown;
				CreateContextMenuWin();
				Initialization();
				// ShowDialog blocks until the window closes, which is what lets Run return a
				// filled result.
				if(fShow)
				{	win.Show();
				}
				else
				{	win.ShowDialog();
				}
			}
			catch(Exception ex)
			{	MessageBox.Show(ex.Message,"Error PanelBlank",MessageBoxButton.OK,MessageBoxImage.Error);
				if(win!=null)
				{	win.Close();
				}
			}
		}
		private void Initialization()
		{

		}
		/// <summary>
		/// Unless the window is a viewer, a left click on anything other than panels, input
		/// controls or a TextBlock whose string Tag contains sel closes it with OK and puts the
		/// clicked element in l. Marking the event handled stops the click from reaching that
		/// element.
		/// </summary>
		private void win_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{	if(AsViewer)
			{	return;
			}
			if(e.Source is StackPanel)
			{	return;
			}
			else if(e.Source is ScrollViewer)
			{	return;
			}
			else if(e.Source is TextBox)						  //NO
			{	return;
			}
			else if(e.Source is ComboBox)						  //NO
			{	return;
			}
			else if(e.Source is CheckBox)						  //NO
			{	return;
			}
			else if(e.Source is PasswordBox)					  //NO
			{	return;
			}
			else if(e.Source is TextBlock
			&& (e.Source as TextBlock).Tag is string
			&& ((e.Source as TextBlock).Tag as string).Contains("sel")
			)
			{	return;
			}
			else
			{	e.Handled=true;
				Cret.t		="OK";
				Cret.l		=e.Source;
				Cret.n		="win_PreviewMouseLeftButtonDown";
				win.Close();
			}
		}
		/// <summary>
		/// Return closes with OK and the key's source in l; Escape closes with Cancel and leaves l
		/// null. The keypad plus and minus keys scale each Image that sits directly in the content
		/// StackPanel by 1.2 from its rendered size, so images inside a ScrollViewer are not
		/// resized.
		/// </summary>
		private void win_KeyDown(object sender, KeyEventArgs e)
		{	if(e.Key==Key.Return && win!=null)
			{	e.Handled=true;
				Cret.t		="OK";
				Cret.l		=e.Source;
				Cret.n		="win_KeyDown";
				win.Close();
			}
			else if(e.Key==Key.Escape && win!=null)
			{	e.Handled=true;
				Cret.t		="Cancel";
				Cret.n		="win_KeyDown";
				win.Close();
			}
			else if(e.Key==Key.Add && win!=null)
			{	if(win.Content is StackPanel)
				{	foreach(UIElement item in (win.Content as StackPanel).Children)
					{	if(item is Image)
						{	e.Handled=true;
							(item as Image).Width	=(item as Image).ActualWidth*1.2;
							(item as Image).Height	=(item as Image).ActualHeight*1.2;
						}
					}
				}
			}
			else if(e.Key==Key.Subtract && win!=null)
			{	if(win.Content is StackPanel)
				{	foreach(UIElement item in (win.Content as StackPanel).Children)
					{	if(item is Image)
						{	e.Handled=true;
							(item as Image).Width	=(item as Image).ActualWidth/1.2;
							(item as Image).Height	=(item as Image).ActualHeight/1.2;
						}
					}
				}
			}
			else if(e.Key==Key.LeftShift || e.Key==Key.RightShift)
			{	if(Cpar!=null)
				{	e.Handled=true;
					Cpar.l=true;
				}

			}
		}

		private void win_KeyUp(object sender, KeyEventArgs e)
		{	if(e.Key==Key.LeftShift || e.Key==Key.RightShift)
			{	if(Cpar!=null)
				{	e.Handled=true;
					Cpar.l=false;
				}

			}
		}

		/// <summary>
		/// Builds a three-entry right-click menu: two entries close the window like the keyboard
		/// does, the third copies content to the clipboard. The headers come from UTF-8 byte arrays
		/// passed through ACL.ToStr.
		/// </summary>
		private void CreateContextMenuWin()
		{	try
			{	win.ContextMenu	=new ContextMenu();
				MenuItem mi;
				mi					=new MenuItem();							
				mi.Header=ACL.ToStr(new byte[]{0x4f,0x4b});  // OK
				mi.Click += new RoutedEventHandler(menuOK_Click);				
				win.ContextMenu.Items.Add(mi);
				mi					=new MenuItem();							
				mi.Header=ACL.ToStr(new byte[]{0x43,0x61,0x6e,0x63,0x65,0x6C});	 // Cancel
				mi.Click += new RoutedEventHandler(menuCancel_Click);				
				win.ContextMenu.Items.Add(mi);
				mi					=new MenuItem();							
				mi.Header=ACL.ToStr(new byte[]{0x43,0x6C,0x69,0x70,0x42,0x6F,0x61,0x72,0x64});  //ClipBoard
				mi.Click += new RoutedEventHandler(menuClipBoard_Click);				
				win.ContextMenu.Items.Add(mi);
			}
			catch (Exception ex)
			{	MessageBox.Show(ex.Message,"Error " +ACL.ToStr(new byte[]{0x43,0x72,0x65,0x61,0x74,0x65,0x43,0x6F,0x6E,0x74,0x65,0x78,0x74,0x4D,0x65,0x6E,0x75,0x57,0x69,0x6E}),//CreateContextMenuWin
								MessageBoxButton.OK,MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// The menu commands set n to their own name and leave l null.
		/// </summary>
		private void menuOK_Click(object sender, RoutedEventArgs e)
		{	try
			{	Cret.t	=ACL.ToStr(new byte[]{0x4f,0x4b});  // OK
				Cret.n	="menuOK_Click";
				win.Close();
			}
			catch (Exception ex)
			{	MessageBox.Show(ex.Message,"Error "+ACL.ToStr(new byte[]{0x4f,0x4b}),					// OK
								MessageBoxButton.OK,MessageBoxImage.Error);
			}
		}
		
		private void menuCancel_Click(object sender, RoutedEventArgs e)
		{	try
			{	Cret.t	="Cancel";
				Cret.n	="menuCancel_Click";
				win.Close();
			}
			catch (Exception ex)
			{	MessageBox.Show(ex.Message,"Error "+ACL.ToStr(new byte[]{0x43,0x61,0x6e,0x63,0x65,0x6C}),		// Cancel
								MessageBoxButton.OK,MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Walks the content StackPanel up to four levels deep, through a ScrollViewer's content or
		/// nested StackPanels, in child order. The first Image found is copied as a bitmap and ends
		/// the walk, dropping any text gathered so far. Otherwise the text of every TextBox and
		/// TextBlock is joined with newlines, and the trailing newlines are trimmed.
		/// </summary>
		private void menuClipBoard_Click(object sender, RoutedEventArgs e)
		{	try
			{	e.Handled=true;
				StackPanel sp= win.Content as StackPanel;
				string txt=null;
				foreach (UIElement item in sp.Children)
				{	if(item is Image)
					{	Clipboard.SetImage(((item as Image).Source as System.Windows.Media.Imaging.BitmapSource));
						return;
					}
					else if(item is TextBox)
					{	txt+=(item as TextBox).Text +"\n";
					}
					else if(item is TextBlock)
					{	txt+=(item as TextBlock).Text +"\n";
					}
					else if(item is ScrollViewer || item is StackPanel)	// a StackPanel is searched like the one in a ScrollViewer
					{	if((item as ScrollViewer)?.Content is Image)
						{	Clipboard.SetImage(((item as ScrollViewer).Content as Image).Source as System.Windows.Media.Imaging.BitmapSource);
							return;
						}
						else if((item as ScrollViewer)?.Content is TextBlock)
						{	txt+=((item as ScrollViewer).Content as TextBlock).Text +"\n";
						}
						else if((item as ScrollViewer)?.Content is TextBox)
						{	txt+=((item as ScrollViewer).Content as TextBox).Text +"\n";
						}
						else if(item is StackPanel || (item as ScrollViewer).Content is StackPanel)
						{	foreach (UIElement item1 in (((item as ScrollViewer)?.Content ?? item) as StackPanel).Children)
							{	if(item1 is Image)
								{	Clipboard.SetImage(((item1 as Image).Source as System.Windows.Media.Imaging.BitmapSource));
									return;
								}
								else if(item1 is TextBox)
								{	txt+=(item1 as TextBox).Text +"\n";
								}
								else if(item1 is TextBlock)
								{	txt+=(item1 as TextBlock).Text +"\n";
								}
								else if(item1 is StackPanel)
								{	foreach (UIElement item2 in (item1 as StackPanel).Children)
									{	if(item2 is Image)
										{	Clipboard.SetImage(((item2 as Image).Source as System.Windows.Media.Imaging.BitmapSource));
											return;
										}
										else if(item2 is TextBox)
										{	txt+=(item2 as TextBox).Text +"\n";
										}
										else if(item2 is TextBlock)
										{	txt+=(item2 as TextBlock).Text +"\n";
										}
										else if(item2 is StackPanel)
										{	foreach (UIElement item3 in (item2 as StackPanel).Children)
											{	if(item3 is Image)
												{	Clipboard.SetImage(((item3 as Image).Source as System.Windows.Media.Imaging.BitmapSource));
													return;
												}
												else if(item3 is TextBox)
												{	txt+=(item3 as TextBox).Text +"\n";
												}
												else if(item3 is TextBlock)
												{	txt+=(item3 as TextBlock).Text +"\n";
												}
											}
										}
									}
								}
							}
						}
					}
				}
				// txt is still null if no TextBox or TextBlock was found, and then the clipboard
				// is left unchanged.
				if(txt!=null)
				{	Clipboard.SetText(txt.TrimEnd(new char[] { '\n' }));
				}
			}
			catch (Exception ex)
			{	MessageBox.Show(ex.Message,"Error "+ACL.ToStr(new byte[]{0x43,0x6C,0x69,0x70,0x42,0x6F,0x61,0x72,0x64}),	// ClipBoard
								MessageBoxButton.OK,MessageBoxImage.Error);
			}
		}
	}//PanelBlank
}//PRIVANO.Space
