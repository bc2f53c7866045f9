/*
 * Outputs a Boolean switch state, using the stored MinoTo value when present and otherwise the
 * Default input. PrepareInput accepts only a bool and defers storing it.
 */
using System;
using System.IO;
using MinoTo.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace MinoTo.Grasshopper;

public sealed class ToggleComponent:WidgetComponent{
 public ToggleComponent():base("Toggle Input","Toggle","toggle","Inputs"){}
 public override Guid ComponentGuid=>new("222fd157-5cab-4d99-bad7-81ba8ccf0103");
 protected override void RegisterInputParams(GH_InputParamManager p){
  Common(p);p.AddBooleanParameter("Default","D","Starting on/off state before this switch is changed in MinoTo.",GH_ParamAccess.item,false);
 }
 protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddBooleanParameter("Value","V","Current on/off state chosen in MinoTo.",GH_ParamAccess.item);
 protected override void SolveInstance(IGH_DataAccess da)=>SolveInputs(da,()=>{
  bool value=false;ReadData(da,3,ref value,false);
  if(State.HasValue){
   // A stored value that does not unbox to bool fails the solve and leaves Value unset, instead of
   // falling back to Default.
   if(Values.Unbox(State.Value)is bool b){value=b;}
   else{Fail("Boolean value required.");return;}
  }
  View.Value=value;
  SetInputOutput(da,0,value);
 });
 public override Action PrepareInput(object value){if(value is not bool)throw new InvalidDataException("Boolean required.");return()=>SetStateValue(value);}
}
