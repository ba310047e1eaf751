using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace PRIVANO.Space
{	/// <summary>
	/// Dictionary window on PanelBlank
	/// press Key.Return - search the words in the current theme
	/// click a theme - make it current and search the words there
	/// click Cancel or press Key.Escape - Close
	/// </summary>
	public sealed class PanelDic
	{	/// <summary>
		/// Shows the panel again after every search, a new StackPanel each round, because an
		/// element can't be the content of a second window; returns when the user closes it.
		/// </summary>
		public static void Run(RCCL rcc)
		{	string	title	=rcc.Name;
			ACL		CTheme	=rcc.LstTheme();
			string	theme	=CTheme.C!=null ? CTheme.C.text : null;
			string	words	="";
			string	result	=null;
			bool	fMask	=false;
			while(true)
			{	StackPanel sp=new StackPanel();
				TextBox tbWords=new TextBox{Text=words};
				tbWords.Loaded+=delegate{tbWords.Focus(); tbWords.CaretIndex=tbWords.Text.Length;};
				sp.Children.Add(tbWords);
				CheckBox cbMask=new CheckBox{Content="mask",IsChecked=fMask};
				sp.Children.Add(cbMask);
				foreach(ACL C in CTheme.LstC)
				{	sp.Children.Add(new TextBlock{Text=C.text,Tag=C,FontWeight=C.text==theme ? FontWeights.Bold : FontWeights.Normal});
				}
				// "sel" keeps a click on the result from closing the panel.
				if(result!=null)
				{	sp.Children.Add(new TextBlock{Text=result,Tag="sel"});
				}
				ACL Cret=PanelBlank.Run(title,sp);
				// Cancel, Escape and the window's own close button end the dictionary.
				if(Cret.type!="OK")
				{	return;
				}
				words	=tbWords.Text;
				fMask	=cbMask.IsChecked==true;
				if(Cret.l is TextBlock && (Cret.l as TextBlock).Tag is ACL)
				{	theme=((Cret.l as TextBlock).Tag as ACL).text;
				}
				try
				{	result=Search(rcc,theme,words,fMask);
				}
				catch(Exception ex)
				{	MessageBox.Show(ex.Message,"Error PanelDic",MessageBoxButton.OK,MessageBoxImage.Error);
				}
			}
		}
		/// <summary>
		/// One line per entry of the answer: the key, then its translations separated by "; ".
		/// Returns null when there are no words.
		/// </summary>
		private static string Search(RCCL rcc, string theme, string words, bool fMask)
		{	ACL CLst=new ACL{text=theme,note=fMask ? "mask" : null};
			foreach(string word in words.Split((char[])null,StringSplitOptions.RemoveEmptyEntries))
			{	CLst.C=new ACL{b=ACL.ToBA(word)};
			}
			if(CLst.LstC.Count==0)
			{	return null;
			}
			List<string> LstLine=new List<string>();
			foreach(ACL Centry in ACL.BAtoText(rcc.SearchGroupContent(CLst)).LstC)
			{	List<string> LstTranslation=new List<string>();
				foreach(ACL CGroup in Centry.LstC)
				{	string translation="";
					foreach(ACL CPart in CGroup.LstC)
					{	translation+=CPart.text;
					}
					LstTranslation.Add(translation);
				}
				LstLine.Add(Centry.text+" - "+string.Join("; ",LstTranslation));
			}
			return string.Join("\n",LstLine);
		}
	}//PanelDic
}//PRIVANO.Space
