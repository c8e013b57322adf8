/* Stand-in for Windows' user32.dll, built as libuser32.so for Mono on Linux.
   MainWindow calls these two for the title-strip drag and the card field's cue banner;
   here they do nothing: no drag and no cue banner on Linux. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }
