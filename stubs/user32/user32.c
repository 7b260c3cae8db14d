/* Stand-in for Windows' user32.dll, which Mono on Linux lacks. The project only calls
   SendMessage to set a text box's cue banner (EM_SETCUEBANNER); Mono's text boxes have no
   such banner, so the message is accepted and does nothing. Mapped by app.config. */
#include <stdint.h>

intptr_t SendMessage(void *window, int message, intptr_t wparam, const void *text) { return 0; }
intptr_t SendMessageW(void *window, int message, intptr_t wparam, const void *text) { return 0; }
