/* Stand-in for user32.dll's two window-move calls. The launcher's MouseDown hands the drag of its borderless
   window to the Windows window manager, a host that is not rebuilt here: these only let that code run. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wParam, void *lParam) { return 0; }
