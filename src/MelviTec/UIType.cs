using UnityEngine;

namespace MelviTec{
/// <summary>
/// Settings for how a UI form is shown and stacked.
/// </summary>
public class UIType  {
	//是否清空“栈集合”中的UI窗体
	public bool IsClearStack;  


	//表示 UI窗体（页面）的类型
	public UIFormType UIForms_Type; 


	//表示 UI窗体（页面）显示类型
	public UIFormShowMode UIForms_ShowMode;


	//表示 UI窗体（页面）透明度类型
	public UIFormLucenyType UIForm_LucencyType;
}
}
