/*
 * Keeps an ordered list of chosen Rhino object ids and outputs their geometry, ids and merged user
 * text, with one tree branch per object. PrepareSelection checks a proposed selection against the
 * active document and returns an action that commits it. Reconcile polls at most every 500 ms and
 * compares a fingerprint of the bound objects with the one recorded at the last solve. When they
 * differ, it asks the session for a refresh. Only the ids are saved. After Read the document
 * serial is 0, so the next solve binds to whichever document is active.
 */
using MinoTo.Core;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MinoTo.Grasshopper;

public sealed class GeometryPickerComponent:WidgetComponent{
 /// <summary>
 /// Runtime serial of the Rhino document the ids belong to. 0 means unbound, and the next solve
 /// binds it to the active document.
 /// </summary>
 uint boundSerial;
 Guid[] ids=Array.Empty<Guid>();
 /// <summary>
 /// Set while a refresh is scheduled so Reconcile does not schedule another. It is cleared by the
 /// scheduled callback or at the end of a solve.
 /// </summary>
 bool refreshPending;
 string fingerprint="";
 long nextCheck;
 public GeometryPickerComponent():base("Geometry Picker","Geometry","geometryPicker","Inputs"){}
 public override Guid ComponentGuid=>new("db2d2fbc-8da1-46b7-8c7f-c080f21b13af");
 public IReadOnlyList<Guid> SelectedIds=>ids;
 protected override void RegisterInputParams(GH_InputParamManager p)=>Common(p);
 protected override void RegisterOutputParams(GH_OutputParamManager p){
  p.AddGeometryParameter("Geometry","G","Chosen Rhino geometry in selection order. A deleted object returns null so positions still match GUID.",GH_ParamAccess.list);
  p.AddTextParameter("GUID","GUID","ID of each chosen Rhino object, including objects that were later deleted. Use the ID to look up Rhino attributes.",GH_ParamAccess.list);
  p.AddTextParameter("User text keys","Keys","User text names for each chosen object, in one branch per selection. Object attribute text takes precedence over geometry text.",GH_ParamAccess.tree);
  p.AddTextParameter("User text values","Values","User text values matching User text keys, in the same branch and order.",GH_ParamAccess.tree);
 }
 public Action PrepareSelection(GeometrySelection selection){
  selection.Validate();
  Rhino.RhinoDoc d=Rhino.RhinoDoc.ActiveDoc;
  if(d==null||d.RuntimeSerialNumber!=selection.RhinoSerial)throw new InvalidDataException("The Rhino model changed. Choose geometry again.");
  foreach(Guid id in selection.Ids){
   using var r=new Rhino.DocObjects.ObjRef(d.Objects.FindId(id)??throw new InvalidDataException("A selected object was deleted. Choose geometry again."));
   if(GH_Convert.ObjRefToGeometry(r)==null)throw new InvalidDataException("This object type cannot be output as Grasshopper geometry.");
  }
  // Clearing the fingerprint guarantees a mismatch, because Fingerprint never returns an empty
  // string. The next Reconcile therefore schedules a refresh.
  return()=>{ids=[.. selection.Ids];boundSerial=selection.RhinoSerial;fingerprint="";};
 }
 public void ClearSelection(){ids=Array.Empty<Guid>();boundSerial=0;fingerprint="";}
 /// <summary>
 /// Joins the document serial with each object's runtime serial, geometry CRC and both user-text
 /// sets. Geometry edits, user-text changes, deletions and document switches all change the string,
 /// and a missing object contributes id:missing.
 /// </summary>
 string Fingerprint(){
  var d=Rhino.RhinoDoc.ActiveDoc;if(d==null)return"none";
  if(boundSerial!=0&&d.RuntimeSerialNumber!=boundSerial)return"other:"+d.RuntimeSerialNumber;
  return d.RuntimeSerialNumber+":"+string.Join(";",ids.Select(id=>{
   var o=d.Objects.FindId(id);
   if(o==null)return id+":missing";
   var a=o.Attributes.GetUserStrings().AllKeys.Select(k=>new[]{k,o.Attributes.GetUserString(k)}).ToArray();
   var g=o.Geometry.GetUserStrings().AllKeys.Select(k=>new[]{k,o.Geometry.GetUserString(k)}).ToArray();
   return id+":"+o.RuntimeSerialNumber+":"+o.Geometry.DataCRC(0)+":"+Json.Write(a)+":"+Json.Write(g);
  }));
 }
 internal void Reconcile(){
  if(ids.Length==0||refreshPending||!ConfigurationAvailable||Environment.TickCount64<nextCheck)return;
  nextCheck=Environment.TickCount64+500;
  string before=Fingerprint();
  if(before==fingerprint)return;
  fingerprint=before;
  refreshPending=true;
  // Without a containing document no refresh can run, so the pending flag is released at once. The
  // fingerprint stays recorded so the same state is not retried.
  if(OnPingDocument()==null){refreshPending=false;return;}
  Session.ScheduleGeometryRefresh(this,()=>refreshPending=false);
 }
 protected override void SolveInstance(IGH_DataAccess da){
  if(!Begin(da))return;
  string label="Select geometry";ReadData(da,5,ref label,false);
  if(label.Length>80){Fail("ButtonText must be at most 80 characters.");return;}
  View.ButtonText=string.IsNullOrWhiteSpace(label)?"Select geometry":label;
  var d=Rhino.RhinoDoc.ActiveDoc;
  if(boundSerial==0&&d!=null)boundSerial=d.RuntimeSerialNumber;
  // When the active document is not the bound one, every lookup is skipped and each geometry slot
  // is null.
  bool correct=d!=null&&d.RuntimeSerialNumber==boundSerial;
  // A whole-session restart creates a new Rhino document, so retain stable IDs
  // but produce missing geometry until the user deliberately chooses again.
  var geometry=new List<IGH_GeometricGoo>();
  var keys=new GH_Structure<GH_String>();
  var values=new GH_Structure<GH_String>();
  int missing=0;
  for(int i=0;i<ids.Length;i++){
   var o=correct?d.Objects.FindId(ids[i]):null;
   IGH_GeometricGoo goo=null;
   if(o!=null){using var r=new Rhino.DocObjects.ObjRef(o);goo=GH_Convert.ObjRefToGeometry(r);}
   if(goo==null)missing++;
   geometry.Add(goo);
   // Every object gets branch {i} in both trees, even with no user text, so branch indices stay
   // aligned with the GUID list.
   var path=new GH_Path(i);keys.EnsurePath(path);values.EnsurePath(path);
   if(o!=null){
    var all=new SortedDictionary<string,string>(StringComparer.Ordinal);
    // Attribute strings are applied after geometry strings, so the attribute value wins for a
    // duplicate key. Null keys are skipped, null values become empty text, and keys are ordered
    // ordinally.
    foreach(var collection in new[]{o.Geometry.GetUserStrings(),o.Attributes.GetUserStrings()})foreach(string key in collection.AllKeys)if(key!=null)all[key]=collection[key]??"";
    // Emit one key and one value branch per chosen object. Constructing the
    // branch directly also preserves its zero-based index when key 0 is absent.
    foreach(var pair in all){keys.Append(new GH_String(pair.Key),path);values.Append(new GH_String(pair.Value),path);}
   }
  }
  View.GeometryCount=ids.Length;View.MissingGeometryCount=missing;
  if(!correct&&ids.Length>0)Warn("The Rhino model changed. Return to the original model or select geometry again.");
  else if(missing>0)Warn($"{missing} selected objects are missing or unsupported. IDs remain available; select again or clear.");
  da.SetDataList(VisibleOutputIndex(0),geometry);
  int g=VisibleOutputIndex(1);if(g>=0)da.SetDataList(g,ids.Select(x=>x.ToString()));
  int k=VisibleOutputIndex(2);if(k>=0)da.SetDataTree(k,keys);
  int v=VisibleOutputIndex(3);if(v>=0)da.SetDataTree(v,values);
  fingerprint=Fingerprint();refreshPending=false;
 }
 public override bool Write(GH_IO.Serialization.GH_IWriter writer){
  writer.SetInt32("MinoToGeometryVersion",1);
  writer.SetString("MinoToGeometryIds",Json.Write(ids));
  return base.Write(writer);
 }
 public override bool Read(GH_IO.Serialization.GH_IReader reader){
  // Fields are reset before reading, so a file without saved ids loads with an empty selection.
  bool ok=base.Read(reader);boundSerial=0;fingerprint="";refreshPending=false;ids=Array.Empty<Guid>();
  if(reader.ItemExists("MinoToGeometryVersion")){
   if(reader.GetInt32("MinoToGeometryVersion")!=1){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Geometry selection requires a newer version.");return false;}
   try{var parsed=Json.Read<Guid[]>(reader.GetString("MinoToGeometryIds"));new GeometrySelection(1,parsed).Validate();ids=parsed;}
   catch{AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Invalid saved geometry selection.");return false;}
  }
  return ok;
 }
}
