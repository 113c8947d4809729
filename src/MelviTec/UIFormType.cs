namespace MelviTec{
// No form type, show mode or transparency value is named by the code yet.
public enum UIFormType {
}

public enum UIFormShowMode {
}

public enum UIFormLucenyType {
}
}
