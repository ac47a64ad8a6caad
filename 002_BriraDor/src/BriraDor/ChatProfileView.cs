/*
 * Draws circular chat avatars and runs the modal dialog for editing the chat name and photo.
 * Avatar stacks a colored circle, up to two initials and, when a base64 picture decodes, the photo
 * on top. Edit reads the current profile through the send delegate and lets the user change the
 * name, reset it to the default, pick or remove a photo, and save with a PUT. The handlers share
 * the captured locals picture and originalName, so what is saved is whatever the last choose,
 * remove, edit or reset left in them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Net.Http;
using System.Text.Json;
using System.IO;

namespace BriraDor;

public static class ChatProfileView
{
    /// <summary>
    /// Reads only the header first (DelayCreation) to reject zero sizes or more than 25 million
    /// pixels before a full decode. It then rewinds the stream, so the stream must be seekable, and
    /// decodes with the longer side at 96 px, e.g. 4000×3000 becomes 96×72. OnLoad reads the whole
    /// stream during EndInit, so the caller can dispose the stream afterwards.
    /// </summary>
    private static BitmapImage Thumbnail(Stream input)
    {
        var frame=BitmapDecoder.Create(input,BitmapCreateOptions.DelayCreation,BitmapCacheOption.None).Frames[0];
        if (frame.PixelWidth<=0||frame.PixelHeight<=0||(long)frame.PixelWidth*frame.PixelHeight>25_000_000) throw new InvalidDataException();
        var wideImage=frame.PixelWidth>=frame.PixelHeight;
        input.Position=0;
        var thumbnail=new BitmapImage();
        thumbnail.BeginInit();thumbnail.CacheOption=BitmapCacheOption.OnLoad;if(wideImage)thumbnail.DecodePixelWidth=96;else thumbnail.DecodePixelHeight=96;thumbnail.StreamSource=input;thumbnail.EndInit();thumbnail.Freeze();
        return thumbnail;
    }
    public static FrameworkElement Avatar(string name,string? picture,double size=36)
    {
        var grid=new Grid{Width=size,Height=size,Margin=new Thickness(0,0,10,0)};
        grid.Children.Add(new Ellipse{Fill=new SolidColorBrush(Color.FromRgb(22,59,101))});
        // Takes the first character of each space-separated word, e.g. "ana maria souza" gives
        // "ams", which is cut to "AM" below; a blank name leaves the circle without text.
        var initials=string.Concat(name.Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(s=>s[..1]));
        if(initials.Length>2)initials=initials[..2];
        grid.Children.Add(new TextBlock{Text=initials.ToUpperInvariant(),Foreground=Brushes.White,FontSize=size/3,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center});
        // A picture over 90,000 characters, or one that fails to decode, leaves the initials-only
        // avatar; a decoded photo is added last, so it covers the initials.
        if(picture!=null)try{if(picture.Length>90_000)return grid;using var input=new MemoryStream(Convert.FromBase64String(picture));var thumbnail=Thumbnail(input);grid.Children.Add(new Ellipse{Fill=new ImageBrush(thumbnail){Stretch=Stretch.UniformToFill}});}catch{}
        return grid;
    }
    public static async Task Edit(System.Windows.Window owner,string route,string name,Func<HttpMethod,string,object?,Task<JsonDocument>> send)
    {
        var panel=new StackPanel{Margin=new Thickness(24)};
        var preview=new ContentControl{HorizontalAlignment=HorizontalAlignment.Left};
        var defaultName=name;
        string? picture;
        // "name" and "picture" are required in the reply, while "default_name" is optional and
        // falls back to the name passed in.
        using(var current=await send(HttpMethod.Get,route,null))
        {
            if(current.RootElement.TryGetProperty("default_name",out var value))defaultName=value.GetString()??name;
            name=current.RootElement.GetProperty("name").GetString()??name;
            picture=current.RootElement.GetProperty("picture").GetString();
        }
        preview.Content=Avatar(name,picture,80);
        panel.Children.Add(preview);
        panel.Children.Add(new TextBlock{Text="Nome exibido no chat",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,6)});
        var displayName=new TextBox{Text=name,MaxLength=80,Padding=new Thickness(8)};
        panel.Children.Add(displayName);
        var resetName=new Button{Content="Usar nome original",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,6,0,12)};
        panel.Children.Add(resetName);
        // True only when the reset button was the last change, which makes Save send an empty
        // name.
        var originalName=false;
        displayName.TextChanged+=(_,_)=>{originalName=false;preview.Content=Avatar(displayName.Text,picture,80);};
        // Setting Text first fires TextChanged, which clears the flag, so the flag has to be set
        // after that.
        resetName.Click+=(_,_)=>{displayName.Text=defaultName;originalName=true;};
        panel.Children.Add(new TextBlock{Text="Escolha como seu nome e sua foto aparecem nas conversas. O login e as permissões permanecem os mesmos.",TextWrapping=TextWrapping.Wrap});
        var choose=new Button{Content="Escolher foto…",Padding=new Thickness(10),Margin=new Thickness(0,18,0,8)};
        var remove=new Button{Content="Remover foto",Padding=new Thickness(10),Margin=new Thickness(0,0,0,8)};
        var save=new Button{Content="Salvar perfil",Padding=new Thickness(10),Margin=new Thickness(0,10,0,0)};
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};
        panel.Children.Add(choose);
        panel.Children.Add(remove);
        panel.Children.Add(save);
        panel.Children.Add(status);
        var window=new System.Windows.Window{Owner=owner,Title="ALREVIK — Meu perfil",Content=panel,Width=450,Height=600,WindowStartupLocation=WindowStartupLocation.CenterOwner,Icon=owner.Icon};
        choose.Click+=(_,_)=>
        {
            var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Fotos|*.png;*.jpg;*.jpeg",Multiselect=false};
            if(dialog.ShowDialog(window)!=true)return;
            try
            {
                using var input=File.OpenRead(dialog.FileName);
                // Files over 10 MB are rejected before any decoding.
                if(input.Length>10*1024*1024)throw new InvalidDataException();
                var small=Thumbnail(input);
                var encoder=new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(small));
                using var encoded=new MemoryStream();
                encoder.Save(encoded);
                // The 64 KiB cap keeps the base64 text at no more than 87,384 characters, under
                // the 90,000 limit in Avatar.
                if(encoded.Length>65536)throw new InvalidDataException();
                picture=Convert.ToBase64String(encoded.ToArray());
                preview.Content=Avatar(displayName.Text,picture,80);
                status.Text="Foto preparada. Clique em Salvar para compartilhar.";
            }
            catch{status.Text="Não foi possível abrir a foto. Use um PNG ou JPEG menor, de até 10 MB.";}
        };
        // A null picture is sent as-is on save.
        remove.Click += (_,_)=>{picture=null;preview.Content=Avatar(displayName.Text,null,80);status.Text="Clique em Salvar para confirmar a remoção.";};
        save.Click += async(_,_)=>
        {
            // Disabling every input while the PUT is pending prevents a second save and any edits
            // in the middle of a request.
            choose.IsEnabled=remove.IsEnabled=save.IsEnabled=displayName.IsEnabled=resetName.IsEnabled=false;
            try
            {
                // The body carries the picture (possibly null) and the trimmed name, or an empty
                // name after a reset. Setting DialogResult closes the dialog only on success.
                using var result=await send(HttpMethod.Put,route,new{picture,name=originalName?"":displayName.Text.Trim()});window.DialogResult=true;
            }
            catch{status.Text="Não foi possível salvar. Confira sua sessão e a conexão.";}
            finally{choose.IsEnabled=remove.IsEnabled=save.IsEnabled=displayName.IsEnabled=resetName.IsEnabled=true;}
        };
        // Edit's task completes only after the dialog closes.
        window.ShowDialog();
    }
}
