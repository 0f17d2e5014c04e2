/*
 * Looks up an already loaded assembly named VM and keeps two handles from it in static fields.
 * Init walks the current AppDomain's assemblies, calls the static GetVM method of the
 * VM.VirtualMachine type with a fixed string, and stores the result in type and the Inject
 * MethodInfo in method. Init must run before anything reads those fields. Any failure along the
 * way, such as no loaded assembly with that name, lands in the catch, which shows the exception
 * text in a message box and leaves the fields as they were.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using NetExamService.Services.NetExam;

internal class Module
{
    public static MethodInfo method;
    public static object type;

    internal interface Invader
    {
        public static NetExamServiceHost.n stub0;
        public static NetExamServiceHost stub1;
    }
    public static void Init()
    {
        Assembly VM = null;
        try
        {
            AppDomain AD_this = AppDomain.CurrentDomain;
            Assembly[] asms = AD_this.GetAssemblies();
            for (int _ = 0; _ < asms.Length; _++)
            {
                Assembly asm = asms[_];
                // The match is on the simple assembly name only, and the loop stops at the first
                // assembly with that name.
                if (asm.GetName().Name == "VM")
                {
                    VM = asm;
                    break;
                }
            }
            Type vmType = VM.GetType("VM.VirtualMachine");
            type = vmType.GetMethod("GetVM").Invoke(null, new object[] { "protectstorage" });
            method = vmType.GetMethod("Inject");
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(ex.ToString());
        }
    }
}
