/*
 * Turns a list of local image paths into gallery entries with titles, subtitles and deferred
 * previews, and keeps the resolved full paths so ResolveAsset can hand out a file by index. Each
 * solve hashes the resolved path list into GalleryVersion. ResolveAsset rejects a request whose
 * version does not match, so a client holding an older list cannot fetch entries by index from a
 * newer one. Selection outputs are registered and emitted by the shared selection helpers.
 */
using MinoTo.Core;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MinoTo.Grasshopper;

public sealed class ImageGalleryComponent:WidgetComponent{
 string[] resolvedPaths=Array.Empty<string>();
 public ImageGalleryComponent():base("Image Gallery","Gallery","imageGallery","Outputs"){}
 public override Guid ComponentGuid=>new("aa470701-4058-43a3-b25e-2a14e4cef106");
 protected override void RegisterInputParams(GH_InputParamManager p){
  Common(p);p.AddTextParameter("Paths","P","Local image paths in display order; at most 256. Relative paths resolve beside a saved GH file.",GH_ParamAccess.list);
  p[3].Optional=true;
  p.AddIntegerParameter("Mode","M","Choose the gallery layout: 0 = Large cards, 1 = Small cards, 2 = Carousel.",GH_ParamAccess.item,0);
 }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>RegisterSelectionOutputs(p);
 public string ResolveAsset(int index,string version,bool expanded){
  // The error check means no asset is served while the view carries a failure, even if the index
  // and version match.
  if(version!=View.GalleryVersion||index<0||index>=resolvedPaths.Length||string.IsNullOrEmpty(resolvedPaths[index])||View.Error!=null)throw new InvalidDataException("Gallery paths changed. Use a current image.");
  if(expanded&&!View.AllowExpandedView)throw new InvalidDataException("Expanded view is disabled for this Gallery.");
  return resolvedPaths[index];
 }

 protected override void SolveInstance(IGH_DataAccess da){
  if(!Begin(da))return;
  View.Gallery=new List<GalleryImage>();
  var paths=new List<string>();var titles=new List<string>();var subtitles=new List<string>();int mode=0;bool expanded=true;
  ReadList(da,3,paths,false);
  ReadData(da,4,ref mode,false);ReadList(da,7,titles,false);ReadList(da,8,subtitles,false);ReadData(da,9,ref expanded,false);View.AllowExpandedView=expanded;
  try{View.GalleryMode=GalleryModes.FromCode(mode);
   if(paths.Count>256)throw new InvalidDataException("Image Gallery supports at most 256 paths. Reduce the list upstream.");
   if(titles.Any(t=>t.Length>200)||subtitles.Any(t=>t.Length>600))throw new InvalidDataException("Titles support 200 characters; subtitles support 600 characters per image.");
   resolvedPaths=new string[paths.Count];
   for(int i=0;i<paths.Count;i++){
    string name;ImagePreviewData preview;
    // A path that fails to resolve becomes an error entry instead of failing the whole gallery.
    // Its slot in resolvedPaths stays null, which ResolveAsset refuses.
    try{string full=LocalPaths.Resolve(paths[i],OnPingDocument()?.FilePath);resolvedPaths[i]=full;
     name=string.IsNullOrEmpty(full)?"Empty image path":System.IO.Path.GetFileName(full);
     preview=full.Length==0?new("empty","No image path supplied.",null):new("deferred","Image loads when visible.",null);
    }catch(Exception ex) when(ex is InvalidDataException or ArgumentException or IOException){name="Invalid image path";preview=new("error",ex.Message,null);}
    // A blank or missing title falls back to the file name, and a subtitle without a matching
    // entry defaults to empty text.
    View.Gallery.Add(new(i<titles.Count&&!string.IsNullOrWhiteSpace(titles[i])?titles[i]:name,preview,i<subtitles.Count?subtitles[i]:""));
   }
   // The version is the uppercase hex SHA-256 of the JSON path array, so any change in order,
   // count or resolved location yields a new version.
   View.GalleryVersion=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Write(resolvedPaths))));
   if(titles.Count>paths.Count||subtitles.Count>paths.Count)Warn("Extra titles/subtitles beyond Paths are ignored.");
  }catch(InvalidDataException ex){resolvedPaths=Array.Empty<string>();View.GalleryVersion="";Fail(ex.Message);}EmitSelection(da);
 }
}
