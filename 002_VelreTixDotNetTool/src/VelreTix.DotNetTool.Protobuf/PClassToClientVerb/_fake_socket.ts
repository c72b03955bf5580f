// 编译时替身：游戏客户端的socket库提供真正的Command，这里只用于编译命令模块
export class Command<TRequest, TResponse> {
    constructor(
        public id: number,
        public name: string,
        public request: (new (...args: any[]) => TRequest) | null,
        public response: new (...args: any[]) => TResponse) {
    }
}
