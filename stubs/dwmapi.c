/*
 * Stand-in for Windows' dwmapi.dll, built with gcc as a shared library named dwmapi.dll beside
 * DORROVIK-BOX.exe so that Mono's DllImport finds it. UiTheme calls DwmSetWindowAttribute for a
 * dark title bar; there is no desktop window manager here, so every attribute is refused.
 */
#define E_NOTIMPL ((int)0x80004001)

int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
	(void)hwnd;
	(void)attribute;
	(void)value;
	(void)size;
	return E_NOTIMPL;
}
