/*
 * Stand-in for the crane's Momentum I/O module (a device): a plain Modbus TCP register store on
 * this machine, port 502 on all addresses, with 8 coils, 8 discrete inputs, 12 input and 12
 * holding registers, served by this folder's libModbusLibrary. It runs until it is stopped.
 */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef struct Server Server;
Server *NewServer(uint16_t port, uint16_t max_clients, uint16_t n_discrete_inputs, uint16_t n_coils,
                  uint16_t n_input_registers, uint16_t n_holding_registers);
int EstablishServer(Server *server);
int LastServerError(Server *server);
const char *GetErrorMessage(uint16_t code);

int main(void)
{
    Server *module = NewServer(502, 5, 8, 8, 12, 12);
    if (EstablishServer(module) != 0) {
        fprintf(stderr, "%s\n", GetErrorMessage(LastServerError(module)));
        return 1;
    }
    printf("Momentum module stand-in listening on port 502.\n");
    fflush(stdout);
    for (;;) pause();
}
