/*
 * Provides a text field whose output is the stored MinoTo text when one exists, otherwise the
 * Default input. Each solve copies Multiline and Maximum length onto the view before validating.
 * PrepareInput checks incoming text against those same view settings before returning an action
 * that stores it.
 */
using System;
using System.IO;
using MinoTo.Core;
using Grasshopper.Kernel;

namespace MinoTo.Grasshopper;

public sealed class TextInputComponent:WidgetComponent{
 /// <summary>
 /// True for files saved without the MinoToLegacyTextCommit flag. For those files, commit mode
 /// falls back to legacy unless a submit-mode input is supplied.
 /// </summary>
 bool legacyCommit;
 public override bool Write(GH_IO.Serialization.GH_IWriter writer){writer.SetBoolean("MinoToLegacyTextCommit",legacyCommit);return base.Write(writer);}
 public override bool Read(GH_IO.Serialization.GH_IReader reader){legacyCommit=!reader.ItemExists("MinoToLegacyTextCommit")||reader.GetBoolean("MinoToLegacyTextCommit");return base.Read(reader);}
 public TextInputComponent():base("Text Input","Text","textInput","Inputs"){}
 public override Guid ComponentGuid=>new("222fd157-5cab-4d99-bad7-81ba8ccf0102");
 protected override void RegisterInputParams(GH_InputParamManager p){
  Common(p);
  p.AddTextParameter("Default","D","Starting text before this field is changed in MinoTo.",GH_ParamAccess.item,"");
  p.AddBooleanParameter("Multiline","M","Allow line breaks and show a larger text field.",GH_ParamAccess.item,false);
  p.AddIntegerParameter("Maximum length","Max","Maximum number of text characters, from 1 to 100,000.",GH_ParamAccess.item,10000);
 }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddTextParameter("Value","V","Current text entered in MinoTo.",GH_ParamAccess.item);
 protected override void SolveInstance(IGH_DataAccess da)=>SolveInputs(da,()=>{
  string value="";bool multi=false;int max=10000;ReadData(da,3,ref value,false);ReadData(da,4,ref multi,false);ReadData(da,5,ref max,false);
  View.Multiline=multi;View.MaxLength=max;
  bool submitMode=false;bool hasSubmitMode=ReadData(da,8,ref submitMode,false);
  string submitText="Submit";ReadData(da,9,ref submitText,false);submitText=submitText.Trim();
  // Falls back to Submit when blank and keeps only the first 80 characters. For example, a
  // 100-character label keeps characters 0 to 79.
  View.SubmitButtonText=string.IsNullOrEmpty(submitText)?"Submit":submitText.Length<=80?submitText:submitText[..80];
  // A supplied submit-mode input takes precedence, where true gives submit and false gives live.
  // Without that input, legacy files get legacy and all others get live.
  View.TextCommitMode=hasSubmitMode?submitMode?"submit":"live":legacyCommit?"legacy":"live";
  try{
   // A stored value that is not text fails the solve rather than silently using Default.
   string current=State.HasValue?Values.Unbox(State.Value)as string??throw new InvalidDataException("Text value required."):value;
   Validate(current);View.Value=current;SetInputOutput(da,0,current);
  }catch(Exception e){Fail(e.Message);}
 });
 void Validate(string text){
  if(View.MaxLength<1||View.MaxLength>100000)throw new InvalidDataException("Maximum length must be between 1 and 100,000.");
  if(text.Length>View.MaxLength)throw new InvalidDataException("Text exceeds the configured maximum length.");
  if(!View.Multiline&&(text.Contains('\n')||text.Contains('\r')))throw new InvalidDataException("Enable Multiline to use line breaks.");
 }
 public override Action PrepareInput(object value){if(value is not string text)throw new InvalidDataException("Text required.");Validate(text);return()=>SetStateValue(text);}
}
