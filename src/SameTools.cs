/*
 * Each tool runs inside ctx.Guard and talks to the host through ctx.Ai.Call, which takes a script
 * call string and returns a keyed result. The tool builds a script call from the user's input and
 * reports the outcome through ctx.Status. DuplicateWithGap and ColorVariants turn typed numbers
 * into layout parameters before the call. SelectIdentical turns ticked traits into a fingerprint.
 * IdenticalToSymbol skips the dialog entirely. The only state shared between calls is Remembered,
 * which holds checkbox choices. ColorVariants also keeps its closeness value in a text file under
 * ctx.Dir.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Illustrator2BrisaRa.App
{
  internal static class SameTools
  {
    /// <summary>
    /// Holds checkbox states for the lifetime of the process and is not written to disk. A key is
    /// added only after its box has been toggled at least once, so untouched boxes keep falling
    /// back to their defaults.
    /// </summary>
    private static readonly Dictionary<string,bool> Remembered=new Dictionary<string,bool>();

    internal static void DuplicateWithGap(HostContext ctx)
    {
      ctx.Guard(delegate {
        // The selection's width and height are parsed with the invariant culture. Each one becomes
        // the item size for its axis and is shown in mm in the dialog note.
        var s=ctx.Ai.Call("sizeOfSelection()");
        double itemWidth=Convert.ToDouble(s["width"],CultureInfo.InvariantCulture);
        double itemHeight=Convert.ToDouble(s["height"],CultureInfo.InvariantCulture);
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0),Foreground=Theme.MutedBrush};
        var dialog=new Window{Title="Aralıkla Çoğalt",Width=460,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize};
        // One flag is shared by both rows, so a recalculation in either row blocks re-entry while
        // it writes count or length text.
        bool busy=false;
        // Builds the count, gap and length group for one axis. The itemSize argument is the
        // selection's width for the horizontal row and its height for the vertical row.
        Func<bool,double,UIElement> row=delegate(bool horizontal,double itemSize){
          var count=new TextBox{Text="2",Height=30,Margin=new Thickness(0,0,0,5),Padding=new Thickness(6,2,6,2)};
          var gap=new TextBox{Text="5",Height=30,Margin=new Thickness(0,0,0,5),Padding=new Thickness(6,2,6,2)};
          var length=new TextBox{Height=30,Margin=new Thickness(0,0,0,5),Padding=new Thickness(6,2,6,2)};
          // Remembers which field the user last edited, so that a gap change recomputes in the
          // same direction (from count to length, or from length to count).
          string primary="Count";
          Action<string> recalc=delegate(string source){
            if(busy) return;
            try{
              busy=true;
              double g=(double)Ui.ParseNumber(gap.Text);
              if(g<0)return;
              if(source=="Count"){
                int n=(int)Ui.ParseNumber(count.Text);
                if(n<1)return;
                // For n=3 items of 20 mm with a 5 mm gap, the total is 3*20 + 2*5 = 70 mm.
                double total=n*itemSize+(n-1)*g;
                length.Text=total.ToString("0.###",CultureInfo.CurrentCulture);
                status.Text=(horizontal?"Yatay: ":"Dikey: ")+n.ToString()+" obje için "+length.Text+" mm.";
              }else{
                double total=(double)Ui.ParseNumber(length.Text);
                if(total<=0)return;
                // Inverts the count formula and rounds down so the items always fit. A total of 70
                // with size 20 and gap 5 gives (70+5)/(20+5) = 3. A total of 69 gives 74/25 =
                // 2.96, which floors to 2.
                int n=(int)Math.Floor((total+g)/(itemSize+g));
                // A negative n is shown as 0 in the box, while the status line reports that
                // nothing fits.
                count.Text=Math.Max(0,n).ToString(CultureInfo.CurrentCulture);
                status.Text=n<1?"Seçili obje verilen uzunluğa sığmıyor.":((horizontal?"Yatay: ":"Dikey: ")+total.ToString("0.###",CultureInfo.CurrentCulture)+" mm içine "+n.ToString()+" obje sığar.");
              }
            }catch{}
            finally{busy=false;}
          };
          // The focus check lets only user typing trigger a recalculation. When recalc writes into
          // the other box, that box has no keyboard focus, so its handler returns at once.
          count.TextChanged+=delegate{if(!count.IsKeyboardFocusWithin)return;primary="Count";recalc("Count");};
          length.TextChanged+=delegate{if(!length.IsKeyboardFocusWithin)return;primary="Length";recalc("Length");};
          gap.TextChanged+=delegate{if(!gap.IsKeyboardFocusWithin)return;recalc(primary);};
          // Fills the length box at build time from the default count of 2 and gap of 5.
          recalc("Count");
          var grid=new Grid{};
          grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});
          grid.ColumnDefinitions.Add(new ColumnDefinition());
          // Each call appends a new auto-height row definition, so calls must be made in order i =
          // 0, 1, 2 for every row index to exist.
          Action<int,string,TextBox> label=delegate(int i,string caption,TextBox box){
            grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            var t=new TextBlock{Text=caption,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,7,5)}; Grid.SetRow(t,i); grid.Children.Add(t);
            Grid.SetRow(box,i);Grid.SetColumn(box,1);grid.Children.Add(box);
          };
          label(0,"Adet",count);label(1,"Aralık (mm)",gap);label(2,"Toplam uzunluk (mm)",length);
          // Re-reads count and gap from the text boxes at click time, not from the last
          // recalculation. Setting DialogResult closes the dialog only after the host call and
          // status report have succeeded.
          var action=Ui.Primary(horizontal?"Yatay Çoğalt":"Dikey Çoğalt",delegate{ctx.Guard(delegate{int n=(int)Ui.ParseNumber(count.Text);ctx.Ai.Call("duplicateGap("+(horizontal?"true":"false")+","+n.ToString()+","+Ui.Inv(Ui.ParseNumber(gap.Text))+")");ctx.Status(n.ToString()+" obje, "+Ui.ParseNumber(gap.Text).ToString("0.###",CultureInfo.CurrentCulture)+" mm net aralıkla yerleştirildi.",false);dialog.DialogResult=true;});});
          return new GroupBox{Header=horizontal?"Yatay":"Dikey",Margin=new Thickness(0,0,0,8),Content=new StackPanel{Children={grid,action}}};
        };
        var stack=new StackPanel{Margin=new Thickness(16)};
        stack.Children.Add(Ui.Note("Seçili nesne ("+itemWidth.ToString("0.##",CultureInfo.CurrentCulture)+" × "+itemHeight.ToString("0.##",CultureInfo.CurrentCulture)+" mm) belirtilen net aralıkla çoğaltılır."));
        stack.Children.Add(row(true,itemWidth));stack.Children.Add(row(false,itemHeight));stack.Children.Add(status);
        dialog.Content=stack;Modal.Show(dialog,ctx.Owner);
      });
    }

    /// <summary>
    /// Creates a checkbox whose initial state comes from Remembered, falling back to defaultValue.
    /// Every later toggle writes the new state back under the same key.
    /// </summary>
    private static CheckBox Check(string key,string text,bool defaultValue,Thickness? margin=null)
    {
      bool value; if(!Remembered.TryGetValue(key,out value))value=defaultValue;
      var box=new CheckBox{Content=text,IsChecked=value,Margin=margin??new Thickness(0,3,0,3)};
      box.Checked+=delegate{Remembered[key]=true;};box.Unchecked+=delegate{Remembered[key]=false;};return box;
    }

    internal static void SelectIdentical(HostContext ctx)
    {
      ctx.Guard(delegate{
        // The result is discarded here.
        ctx.Ai.Call("sizeOfSelection()");
        // Each key matches its caption, so a remembered choice is tied to that caption text.
        CheckBox width=Check("En","En",true),height=Check("Boy","Boy",true),outlineWidth=Check("Çizgi kalınlığı","Çizgi kalınlığı",true),outlineColor=Check("Çizgi rengi","Çizgi rengi",true),fillColor=Check("Dolgu rengi","Dolgu rengi",true),type=Check("Obje türü","Obje türü",true);
        CheckBox text=Check("Metin içeriği","Metin içeriği",false),curve=Check("Eğri yapısı","Eğri yapısı",false),group=Check("Grup yapısı","Grup yapısı",false),deep=Check("Grupların içinde","Grupların içinde de aransın mı?",false,new Thickness(0,8,0,3));
        // The deep option is left out of this array, so it does not count toward the at-least-one
        // rule and is passed to the host as a separate second argument.
        var checks=new[]{width,height,outlineWidth,outlineColor,fillColor,type,text,curve,group};
        var grid=new UniformGrid{Columns=2,Margin=new Thickness(0,8,0,8)};
        foreach(var c in checks)grid.Children.Add(c);
        var stack=new StackPanel{Margin=new Thickness(18)};
        stack.Children.Add(new TextBlock{Text="İşaretli özelliklerin tamamı referans nesneyle eşleşen objeler seçilir.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,6)});
        stack.Children.Add(grid);
        stack.Children.Add(deep);
        var dialog=new Window{Title="Aynı Objeleri Seç",Width=520,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize};
        var action=new Button{Content="Objeleri Seç",Height=42,IsDefault=true,Margin=new Thickness(18,8,18,18)};
        var root=new DockPanel();
        DockPanel.SetDock(action,Dock.Bottom);
        root.Children.Add(action);root.Children.Add(stack);
        action.Click+=delegate{
          if(!checks.Any(c=>c.IsChecked==true)){Modal.Message(dialog,"En az bir karşılaştırma özelliği seçin.",dialog.Title,MessageBoxButton.OK,MessageBoxImage.Warning);return;}
          try{
            Func<CheckBox,string> js=c=>c.IsChecked==true?"true":"false";
            // Builds a JavaScript object literal listing every trait. With only width and height
            // ticked, it reads {width:true,height:true,outlineWidth:false,...,group:false}.
            // IllustratorBridge.JsString then wraps it as a string argument for selectSame.
            string fingerprint="{width:"+js(width)+",height:"+js(height)+",outlineWidth:"+js(outlineWidth)+",outlineColor:"+js(outlineColor)+",fillColor:"+js(fillColor)+",type:"+js(type)+",text:"+js(text)+",curve:"+js(curve)+",group:"+js(group)+"}";
            var result=ctx.Ai.Call("selectSame("+IllustratorBridge.JsString(fingerprint)+","+js(deep)+")");
            // If the call throws, the catch below shows the message and the dialog stays open so
            // the user can change the options and try again.
            ctx.Status(result["references"]+" referans için "+result["selected"]+" obje seçildi.",false);
            dialog.DialogResult=true;
          }catch(Exception ex){Modal.Message(dialog,ex.Message,dialog.Title,MessageBoxButton.OK,MessageBoxImage.Warning);}
        };
        dialog.Content=root;
        Modal.Show(dialog,ctx.Owner);
      });
    }

    internal static void ColorVariants(HostContext ctx)
    {
      ctx.Guard(delegate{
        ctx.Ai.Call("sizeOfSelection()");
        // The closeness setting lives in a text file, so it survives restarts, unlike the checkbox
        // choices in Remembered.
        string closenessPath=Path.Combine(ctx.Dir,"color-variant-closeness.txt");
        double closenessValue=6.0;
        // Keeps the default of 6.0 if the file is missing, unreadable, NaN or not a number.
        // Otherwise the stored value is clamped to the slider's 1.5–30 range, so 45 loads as 30
        // and 0.5 loads as 1.5.
        try{double loaded;if(File.Exists(closenessPath)&&double.TryParse(File.ReadAllText(closenessPath).Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out loaded)&&!double.IsNaN(loaded))closenessValue=Math.Max(1.5,Math.Min(30,loaded));}catch{}
        Func<string,TextBox> box=text=>new TextBox{Text=text,Height=32,Margin=new Thickness(0,3,0,3),Padding=new Thickness(6,3,6,3)};
        TextBox count=box("47"),size=box("20"),gap=box("1"),width=box("1000");
        var closeness=new Slider{Minimum=1.5,Maximum=30,Value=closenessValue,TickFrequency=.5,IsSnapToTickEnabled=true,Width=118,VerticalAlignment=VerticalAlignment.Center,ToolTip="Sola: çok yakın tonlar • Sağa: daha belirgin farklar"};
        var closenessText=new TextBlock{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,0,0,0),FontWeight=FontWeights.SemiBold};
        // The lower bound of the band is a third of the slider value but never below 1. A value of
        // 6 shows "ΔE 2–6", and 1.5 shows "ΔE 1–1.5" because 0.5 is raised to 1.
        Action showBand=delegate{closenessText.Text="ΔE "+Math.Max(1,closeness.Value/3).ToString("0.#",CultureInfo.CurrentCulture)+"–"+closeness.Value.ToString("0.#",CultureInfo.CurrentCulture);};
        closeness.ValueChanged+=delegate{showBand();};showBand();
        var closenessRow=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,6,0,6)};
        closenessRow.Children.Add(closeness);closenessRow.Children.Add(closenessText);
        var create=new Button{Content="Kartela Oluştur",Height=40,Margin=new Thickness(0,8,0,0),IsDefault=true};
        var grid=new Grid{Margin=new Thickness(14)};
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(190)});
        // Six rows are created: five labelled inputs plus the button row that spans both columns.
        for(int i=0;i<6;i++)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        Action<int,string,UIElement> row=delegate(int r,string label,UIElement control){
          var l=new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)};
          Grid.SetRow(l,r);grid.Children.Add(l);Grid.SetRow(control,r);Grid.SetColumn(control,1);grid.Children.Add(control);
        };
        row(0,"Varyant sayısı",count);row(1,"Kutu ölçüsü (mm)",size);row(2,"Kutu aralığı (mm)",gap);row(3,"Maksimum en (mm)",width);row(4,"Yakınlık",closenessRow);
        Grid.SetRow(create,5);Grid.SetColumnSpan(create,2);grid.Children.Add(create);
        var dialog=new Window{Title="Renk Varyantları",Width=385,Height=335,ResizeMode=ResizeMode.NoResize,Content=grid};
        create.Click+=delegate{
          int n=(int)Ui.ParseNumber(count.Text);double s=(double)Ui.ParseNumber(size.Text),g=(double)Ui.ParseNumber(gap.Text),w=(double)Ui.ParseNumber(width.Text);
          // The count must be between 2 and 500. Rejected input leaves the dialog open.
          if(n<2||n>500){Modal.Message(dialog,"Varyant sayısı 2–500 arasında olmalıdır.",dialog.Title,MessageBoxButton.OK,MessageBoxImage.Warning);return;}
          // The maximum width must be at least one box size, otherwise not even a single box fits
          // on a row.
          if(s<=0||g<0||w<s){Modal.Message(dialog,"Kutu, aralık ve maksimum en değerlerini kontrol edin.",dialog.Title,MessageBoxButton.OK,MessageBoxImage.Warning);return;}
          try{
            // The closeness value is saved before the host call, and any I/O failure is ignored,
            // so a failed save never blocks creating the card.
            try{Directory.CreateDirectory(ctx.Dir);File.WriteAllText(closenessPath,closeness.Value.ToString("0.#",CultureInfo.InvariantCulture));}catch{}
            // Closeness is formatted to one decimal with the invariant culture, the same text that
            // was just written to the file.
            var result=ctx.Ai.Call("colorVariants("+n.ToString()+","+Ui.Inv((decimal)s)+","+Ui.Inv((decimal)g)+","+Ui.Inv((decimal)w)+","+closeness.Value.ToString("0.#",CultureInfo.InvariantCulture)+")");
            int created=Convert.ToInt32(result["variants"]);
            // When fewer variants come back than were asked for, the message reports created-1
            // recipes. For example, asking for 47 and receiving 12 reports 11.
            ctx.Status(created.ToString()+" varyant oluşturuldu ve seçildi."+(created<n?" İstenen "+n.ToString()+" için bu ΔE bandında yalnızca "+(created-1).ToString()+" farklı reçete bulundu.":""),false);dialog.DialogResult=true;
          }catch(Exception ex){Modal.Message(dialog,ex.Message,dialog.Title,MessageBoxButton.OK,MessageBoxImage.Warning);}
        };
        Modal.Show(dialog,ctx.Owner);
      });
    }


    /// <summary>
    /// Runs without a dialog: a single host call, after which the returned instance count is
    /// reported through ctx.Status.
    /// </summary>
    internal static void IdenticalToSymbol(HostContext ctx)
    {
      ctx.Guard(delegate{
        var result=ctx.Ai.Call("sameToSymbol()");
        ctx.Status(result["instances"]+" obje aynı sembol tanımına bağlandı.",false);
      });
    }
  }
}
