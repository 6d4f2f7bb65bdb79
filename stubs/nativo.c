/* Substituto para rodar aqui das DLLs do Windows (kernel32, advapi32, user32, sas) que src/Nativo.cs chama.
   Cada chamada escreve uma linha em /tmp/zenvinor-nativo.log; CreateProcessAsUserW roda a linha de comando com mono
   e registra o código de saída do processo. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define REGISTRO "/tmp/zenvinor-nativo.log"

typedef struct { int cb; uint16_t *reservado, *desktop; } STARTUPINFO;
typedef struct { void *processo, *thread; int pid, tid; } PROCESS_INFORMATION;

static void registrar(const char *formato, ...)
{
    FILE *f = fopen(REGISTRO, "a");
    if (!f) return;
    va_list a;
    va_start(a, formato);
    vfprintf(f, formato, a);
    va_end(a);
    fputc('\n', f);
    fclose(f);
}

/* UTF-16 (como o .NET passa as strings Unicode) para UTF-8. */
static void utf8(const uint16_t *w, char *s, size_t n)
{
    size_t i = 0;
    for (; w && *w && i + 4 < n; w++) {
        unsigned c = *w;
        if (c < 0x80) s[i++] = c;
        else if (c < 0x800) { s[i++] = 0xC0 | c >> 6; s[i++] = 0x80 | (c & 0x3F); }
        else { s[i++] = 0xE0 | c >> 12; s[i++] = 0x80 | ((c >> 6) & 0x3F); s[i++] = 0x80 | (c & 0x3F); }
    }
    s[i] = 0;
}

unsigned WTSGetActiveConsoleSessionId(void) { registrar("WTSGetActiveConsoleSessionId 1"); return 1; }
int CloseHandle(void *h) { registrar("CloseHandle %p", h); return 1; }
int OpenProcessToken(void *p, unsigned acesso, void **token) { registrar("OpenProcessToken %x", acesso); *token = (void *)1; return 1; }

int DuplicateTokenEx(void *token, unsigned acesso, void *atributos, int nivel, int tipo, void **novo)
{
    registrar("DuplicateTokenEx %p %d %d", token, nivel, tipo);
    *novo = (void *)2;
    return 1;
}

int SetTokenInformation(void *token, int classe, int *valor, int tamanho)
{
    registrar("SetTokenInformation %p %d %d", token, classe, *valor);
    return 1;
}

int CreateProcessAsUserW(void *token, uint16_t *aplicativo, uint16_t *linha, void *ap, void *at, int herdar, unsigned flags,
    void *ambiente, uint16_t *pasta, STARTUPINFO *si, PROCESS_INFORMATION *pi)
{
    char cmd[4096] = "mono ", dir[1024], desktop[256];
    utf8(linha, cmd + strlen(cmd), sizeof cmd - 100);
    utf8(pasta, dir, sizeof dir);
    utf8(si->desktop, desktop, sizeof desktop);
    registrar("CreateProcessAsUserW %p %s [%s] %s", token, desktop, dir, cmd + 5);
    strcat(cmd, "; echo \"processo terminou: $?\" >> " REGISTRO);
    pid_t p = fork();
    if (p < 0) return 0;
    if (p == 0) {
        /* Segundo fork: o processo novo não fica esperando por quem o criou. */
        if (fork() == 0) {
            if (dir[0]) chdir(dir);
            execl("/bin/sh", "sh", "-c", cmd, (char *)0);
        }
        _exit(0);
    }
    waitpid(p, 0, 0);
    memset(pi, 0, sizeof *pi);
    return 1;
}

int SetCursorPos(int x, int y) { registrar("SetCursorPos %d %d", x, y); return 1; }
void mouse_event(unsigned flags, int dx, int dy, unsigned dados, uintptr_t extra) { registrar("mouse_event %#x", flags); }
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra) { registrar("keybd_event %d %#x", vk, flags); }
void SendSAS(int comoUsuario) { registrar("SendSAS %d", comoUsuario); }
