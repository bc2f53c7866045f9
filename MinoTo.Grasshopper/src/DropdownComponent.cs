/*
 * Builds a choice list from the Values, Labels and icon inputs. It picks the index from the saved
 * selection key, falling back to the default index, and outputs that value and index. The client
 * sends back an option key, which PrepareInput checks against the current options before returning
 * a deferred action that stores the key and its value. ConfigureSequence runs after both a
 * successful and a failed build, so subclasses can extend every solve.
 */
using MinoTo.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MinoTo.Grasshopper;

public class DropdownComponent:WidgetComponent{
 public DropdownComponent():this("Dropdown Input","Dropdown","dropdown"){}
 protected DropdownComponent(string name,string nick,string kind):base(name,nick,kind,"Inputs"){}
 public override Guid ComponentGuid=>new("222fd157-5cab-4d99-bad7-81ba8ccf0104");
 protected override void RegisterInputParams(GH_InputParamManager p){
  Common(p);
  p.AddGenericParameter("Values","V","Choices for this control: text, finite numbers or Booleans.",GH_ParamAccess.list);
  p[3].Optional=true;
  p.AddTextParameter("Labels","N","Optional display text for each choice, in Values order. Leave empty to show the values.",GH_ParamAccess.list);p[4].Optional=true;
  p.AddIntegerParameter("Default index","D","Choice selected initially, starting at index 0.",GH_ParamAccess.item,0);
 }
 protected override void RegisterOutputParams(GH_OutputParamManager p){
  p.AddGenericParameter("Value","V","Value currently selected in MinoTo, with its original type.",GH_ParamAccess.item);
  p.AddIntegerParameter("Index","I","Position of the selected value, starting at 0; -1 if there are no choices.",GH_ParamAccess.item);
 }
 protected override void SolveInstance(IGH_DataAccess da)=>SolveInputs(da,()=>{
  var raw=new List<IGH_Goo>();var labels=new List<string>();
  var iconNames=ReadChoiceIcons(da);int defaultIndex=0;
  ReadList(da,3,raw,false);ReadList(da,4,labels,false);ReadData(da,5,ref defaultIndex,false);
  try{
   // Only the plain dropdown kind reads the selection mode from input 8. Subclasses built with
   // another kind skip it.
   if(View.Kind=="dropdown"){
    int mode=0;ReadData(da,8,ref mode,false);View.OptionMode=SelectionModes.FromCode(mode);
   }
   // Values that are not numbers, integers, text or Booleans go to Choices.Create as null rather
   // than being converted.
   View.Options=Choices.Create(raw.Select(v=>v is not(GH_Number or GH_Integer or GH_String or GH_Boolean)?null:OutputComponent.Primitive(v)).ToList(),labels,iconNames);
   View.Index=Choices.Select(View.Options,State.SelectionKey,defaultIndex);
   View.Value=View.Index<0?null:View.Options[View.Index].Value;
   if(State.SelectionKey!=null&&!View.Options.Any(o=>o.Key==State.SelectionKey))Warn("The selected option was removed; using the default or first option.");
  // With no choices the Value output is left unset, while Index still reports -1.
  if(View.Index>=0)SetInputOutput(da,0,View.Value);
   SetInputOutput(da,1,View.Index);
  }catch(Exception e){View.Options=new();View.Index=-1;View.Value=null;Fail(e.Message);}
  ConfigureSequence(da);
 });
 protected virtual void ConfigureSequence(IGH_DataAccess da){}
 public override Action PrepareInput(object value){
  string key=value as string??throw new InvalidDataException("Option key required.");
  var option=View.Options.FirstOrDefault(o=>o.Key==key)??throw new InvalidDataException("This option no longer exists.");
  return()=>{State.SelectionKey=option.Key;SetStateValue(option.Value);};
 }
}
