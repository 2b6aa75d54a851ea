/*
 * Stand-in for the native activator library that the program's Activator loads (a licence server's
 * client, which is not to be had): it always refuses. No licence is ever good to work, every
 * licence is expired, and a status update finds nothing new. Built as libactivator.so by
 * tests/run.sh; on Windows it would be x64/activator.dll.
 */
#include <stdint.h>
#include <stdlib.h>

typedef void (*callback_t)(void);

struct activator { int oem; };

uintptr_t Activator_Create(int oem)
{
    struct activator *a = calloc(1, sizeof *a);
    if (a) a->oem = oem;
    return (uintptr_t)a;
}

void Activator_Destroy(uintptr_t a) { free((void *)a); }
void Activator_Init(uintptr_t a) { (void)a; }
int Activator_GetLicenseType(uintptr_t a) { (void)a; return 0; }
int64_t Activator_NumberLimit(uintptr_t a) { (void)a; return 0; }
int Activator_DaysLimit(uintptr_t a) { (void)a; return 0; }
char Activator_IsExpired(uintptr_t a) { (void)a; return 1; }
char Activator_IsGoodToWork(uintptr_t a) { (void)a; return 0; }
char Activator_IsTimeBackward(uintptr_t a) { (void)a; return 0; }
char Activator_IsDemoKey(uintptr_t a) { (void)a; return 0; }
char Activator_IsBadLocaltime(uintptr_t a) { (void)a; return 0; }
/* Null BSTRs: no dates, description, user, HID or status, and every activation, online or
 * offline, and every offline request comes back without a result. */
void *Activator_NextReactivation(uintptr_t a) { (void)a; return NULL; }
void *Activator_FirstActivation(uintptr_t a) { (void)a; return NULL; }
void *Activator_ActivationDate(uintptr_t a) { (void)a; return NULL; }
void *Activator_LicenseDescription(uintptr_t a) { (void)a; return NULL; }
void *Activator_RegisteredUserName(uintptr_t a) { (void)a; return NULL; }
void *Activator_HID(uintptr_t a) { (void)a; return NULL; }
void *Activator_LicenseStatus(uintptr_t a) { (void)a; return NULL; }
void *Activator_ActivateOnline(uintptr_t a, void *key) { (void)a; (void)key; return NULL; }
void *Activator_ActivateOffline(uintptr_t a) { (void)a; return NULL; }
void *Activator_OfflineRequest(uintptr_t a, void *key) { (void)a; (void)key; return NULL; }
void Activator_UpdateStatus(uintptr_t a) { (void)a; }
void Activator_UpdateStatusAsync(uintptr_t a, callback_t callback) { (void)a; if (callback) callback(); }
/* Installing a licence fails. */
int Activator_Install(uintptr_t a) { (void)a; return -1; }
