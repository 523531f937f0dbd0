/*
 * Stand-in for Windows' shell32.dll, built with gcc as a shared library named shell32.dll beside
 * DORROVIK-BOX.exe so that Mono's DllImport finds it. ShortcutIconRefresh calls SHChangeNotify to
 * tell Explorer that associations changed; there is no Explorer here to tell.
 */
void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2)
{
	(void)eventId;
	(void)flags;
	(void)item1;
	(void)item2;
}
