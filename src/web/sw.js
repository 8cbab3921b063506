// Service Worker: macht den Player als App installierbar; jede Anfrage geht unverändert ans Netz.
self.addEventListener('fetch', e => e.respondWith(fetch(e.request)));
